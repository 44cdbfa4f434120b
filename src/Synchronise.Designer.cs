using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace EAAlsarexAddin
{
    using EA;
    public class Synchronise : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.RichTextBox progressTextBox;
        private System.Windows.Forms.Button synchroniseButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Label passwordLabel;
        private System.Windows.Forms.MaskedTextBox password;
        private System.Windows.Forms.Label usernameLabel;
        private System.Windows.Forms.TextBox username;
        private System.Windows.Forms.Label serverURLLabel;
        private System.Windows.Forms.TextBox serverURL;

        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.TreeView projectTreeView;
        private System.Windows.Forms.Label projectTreeViewLabel;
        private System.Windows.Forms.TreeView packageTreeView;
        private System.Windows.Forms.Label packageTreeViewLabel;

        private System.Windows.Forms.TextBox proxyServer;
        private System.Windows.Forms.Label proxyServerLabel;
        private System.Windows.Forms.TextBox proxyUsername;
        private System.Windows.Forms.Label proxyUsernameLabel;
        private System.Windows.Forms.TextBox proxyPassword;
        private System.Windows.Forms.Label proxyPasswordLabel;
    
        private System.Windows.Forms.Panel panel1;

        // define our object attributes
        private EA.Repository Repository;
        public AlsarexAPI  alsarexAPI;
        private bool loggedIn;

        // cache images
        private System.Windows.Forms.ImageList imageList;
        private int organisationImageIndex;
        private int programImageIndex;
        private int projectImageIndex;
        private int addProjectImageIndex;
        private int subprojectImageIndex;
        private int addSubProjectImageIndex;

        // state
        private int phase = 0;
        private int organisation_obj_id = 0;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.progressTextBox = new System.Windows.Forms.RichTextBox();
            this.synchroniseButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.password = new System.Windows.Forms.MaskedTextBox();
            this.usernameLabel = new System.Windows.Forms.Label();
            this.username = new System.Windows.Forms.TextBox();
            this.serverURLLabel = new System.Windows.Forms.Label();
            this.serverURL = new System.Windows.Forms.TextBox();
            this.statusLabel = new System.Windows.Forms.Label();
            this.proxyServer = new System.Windows.Forms.TextBox();
            this.proxyServerLabel = new System.Windows.Forms.Label();
            this.proxyUsername = new System.Windows.Forms.TextBox();
            this.proxyUsernameLabel = new System.Windows.Forms.Label();
            this.proxyPassword = new System.Windows.Forms.TextBox();
            this.proxyPasswordLabel = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressTextBox
            // 
            this.progressTextBox.Location = new System.Drawing.Point(15, 277);
            this.progressTextBox.Name = "progressTextBox";
            this.progressTextBox.Size = new System.Drawing.Size(432, 199);
            this.progressTextBox.TabIndex = 9;
            this.progressTextBox.Text = "";
            // 
            // synchroniseButton
            // 
            this.synchroniseButton.Location = new System.Drawing.Point(136, 227);
            this.synchroniseButton.Name = "synchroniseButton";
            this.synchroniseButton.Size = new System.Drawing.Size(86, 23);
            this.synchroniseButton.TabIndex = 7;
            this.synchroniseButton.Text = "Login";
            this.synchroniseButton.UseVisualStyleBackColor = true;
            this.synchroniseButton.Click += new System.EventHandler(this.synchroniseButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(228, 227);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(86, 23);
            this.cancelButton.TabIndex = 8;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(33, 86);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(61, 15);
            this.passwordLabel.TabIndex = 12;
            this.passwordLabel.Text = "Password";
            // 
            // password
            // 
            this.password.Location = new System.Drawing.Point(136, 86);
            this.password.Name = "password";
            this.password.PasswordChar = '*';
            this.password.Size = new System.Drawing.Size(284, 20);
            this.password.TabIndex = 3;
            this.password.Text = unprotect(Properties.Settings.Default.password);
            // 
            // usernameLabel
            // 
            this.usernameLabel.AutoSize = true;
            this.usernameLabel.Location = new System.Drawing.Point(33, 59);
            this.usernameLabel.Name = "usernameLabel";
            this.usernameLabel.Size = new System.Drawing.Size(65, 15);
            this.usernameLabel.TabIndex = 11;
            this.usernameLabel.Text = "Username";
            // 
            // username
            // 
            this.username.Location = new System.Drawing.Point(136, 59);
            this.username.Name = "username";
            this.username.Size = new System.Drawing.Size(284, 20);
            this.username.TabIndex = 2;
            this.username.Text = Properties.Settings.Default.username;
            // 
            // serverURLLabel
            // 
            this.serverURLLabel.AutoSize = true;
            this.serverURLLabel.Location = new System.Drawing.Point(33, 32);
            this.serverURLLabel.Name = "serverURLLabel";
            this.serverURLLabel.Size = new System.Drawing.Size(70, 15);
            this.serverURLLabel.TabIndex = 10;
            this.serverURLLabel.Text = "Server URL";
            // 
            // serverURL
            // 
            this.serverURL.Location = new System.Drawing.Point(136, 32);
            this.serverURL.Name = "serverURL";
            this.serverURL.Size = new System.Drawing.Size(284, 20);
            this.serverURL.TabIndex = 1;
            this.serverURL.Text = Properties.Settings.Default.url;
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Location = new System.Drawing.Point(206, 259);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(41, 15);
            this.statusLabel.TabIndex = 12;
            this.statusLabel.Text = "Status";
            // 
            // proxyServer
            // 
            this.proxyServer.Location = new System.Drawing.Point(136, 113);
            this.proxyServer.Name = "proxyServer";
            this.proxyServer.Size = new System.Drawing.Size(284, 20);
            this.proxyServer.TabIndex = 4;
            this.proxyServer.Text = Properties.Settings.Default.proxy_server;
            // 
            // proxyServerLabel
            // 
            this.proxyServerLabel.AutoSize = true;
            this.proxyServerLabel.Location = new System.Drawing.Point(33, 113);
            this.proxyServerLabel.Name = "proxyServerLabel";
            this.proxyServerLabel.Size = new System.Drawing.Size(75, 15);
            this.proxyServerLabel.TabIndex = 13;
            this.proxyServerLabel.Text = "Proxy Server";
            // 
            // proxyUsername
            // 
            this.proxyUsername.Location = new System.Drawing.Point(136, 140);
            this.proxyUsername.Name = "proxyUsername";
            this.proxyUsername.Size = new System.Drawing.Size(284, 20);
            this.proxyUsername.TabIndex = 5;
            this.proxyUsername.Text = Properties.Settings.Default.proxy_username;
            // 
            // proxyUsernameLabel
            // 
            this.proxyUsernameLabel.AutoSize = true;
            this.proxyUsernameLabel.Location = new System.Drawing.Point(33, 140);
            this.proxyUsernameLabel.Name = "proxyUsernameLabel";
            this.proxyUsernameLabel.Size = new System.Drawing.Size(98, 15);
            this.proxyUsernameLabel.TabIndex = 14;
            this.proxyUsernameLabel.Text = "Proxy Username";
            // 
            // proxyPassword
            // 
            this.proxyPassword.Location = new System.Drawing.Point(136, 167);
            this.proxyPassword.Name = "proxyPassword";
            this.proxyPassword.PasswordChar = '*';
            this.proxyPassword.Size = new System.Drawing.Size(284, 20);
            this.proxyPassword.TabIndex = 6;
            this.proxyPassword.Text = unprotect(Properties.Settings.Default.proxy_password);
            // 
            // proxyPasswordLabel
            // 
            this.proxyPasswordLabel.AutoSize = true;
            this.proxyPasswordLabel.Location = new System.Drawing.Point(33, 167);
            this.proxyPasswordLabel.Name = "proxyPasswordLabel";
            this.proxyPasswordLabel.Size = new System.Drawing.Size(93, 15);
            this.proxyPasswordLabel.TabIndex = 15;
            this.proxyPasswordLabel.Text = "Proxy password";
            // 
            // panel1 - serves as a canvas to add new controls
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.ControlLight;
            this.panel1.Controls.Add(this.progressTextBox);
            this.panel1.Controls.Add(this.proxyPasswordLabel);
            this.panel1.Controls.Add(this.synchroniseButton);
            this.panel1.Controls.Add(this.proxyPassword);
            this.panel1.Controls.Add(this.cancelButton);
            this.panel1.Controls.Add(this.proxyUsernameLabel);
            this.panel1.Controls.Add(this.serverURL);
            this.panel1.Controls.Add(this.proxyUsername);
            this.panel1.Controls.Add(this.serverURLLabel);
            this.panel1.Controls.Add(this.proxyServerLabel);
            this.panel1.Controls.Add(this.username);
            this.panel1.Controls.Add(this.proxyServer);
            this.panel1.Controls.Add(this.usernameLabel);
            this.panel1.Controls.Add(this.statusLabel);
            this.panel1.Controls.Add(this.password);
            this.panel1.Controls.Add(this.passwordLabel);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(461, 490);
            this.panel1.TabIndex = 16;
            // 
            // Synchronise
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(490, 516);
            this.Controls.Add(this.panel1);
            this.Name = "Synchronise";
            this.Text = "Synchronise";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        public Synchronise(Repository Repository)
	    {
		    InitializeComponent();
            this.Repository = Repository;
            alsarexAPI = null;
            loggedIn = false;

            // cached images
            imageList = new ImageList();
            organisationImageIndex = -1;
            programImageIndex = -1;
            projectImageIndex = -1;
            addProjectImageIndex = -1;
            subprojectImageIndex = -1;
            addSubProjectImageIndex = -1;

            this.Text = "Synchronise - EA Alsarex Add-in version " + Properties.Settings.Default.version;
	    }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                if (loggedIn)
                {
                    addLine("Logging out...");
                    alsarexAPI.logout(
                        delegate()
                        {
                            addLine("logged out successfully");
                        },
                        delegate(String errorMessage)
                        {
                            addErrorLine("ERROR: " + errorMessage);
                        }
                    );
                }

                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void removePhase0()
        {
            this.panel1.Controls.Remove(this.passwordLabel);
            this.panel1.Controls.Remove(this.password);
            this.panel1.Controls.Remove(this.usernameLabel);
            this.panel1.Controls.Remove(this.username);
            this.panel1.Controls.Remove(this.serverURLLabel);
            this.panel1.Controls.Remove(this.serverURL);
            this.panel1.Controls.Remove(this.proxyServerLabel);
            this.panel1.Controls.Remove(this.proxyServer);
            this.panel1.Controls.Remove(this.proxyUsernameLabel);
            this.panel1.Controls.Remove(this.proxyUsername);
            this.panel1.Controls.Remove(this.proxyPasswordLabel);
            this.panel1.Controls.Remove(this.proxyPassword);
        }

        private void addPhase1()
        {
            phase = 1;

            this.SuspendLayout();

            this.packageTreeView = new System.Windows.Forms.TreeView();
            this.packageTreeViewLabel = new System.Windows.Forms.Label();

            this.projectTreeView = new System.Windows.Forms.TreeView();
            this.projectTreeViewLabel = new System.Windows.Forms.Label();

            // 
            // packageTreeView
            // 
            this.packageTreeView.Location = new System.Drawing.Point(12, 19);
            this.packageTreeView.Name = "packageTreeView";
            this.packageTreeView.Size = new System.Drawing.Size(210, 199);
            this.packageTreeView.TabIndex = 13;
            this.packageTreeView.CheckBoxes = true;
           
			// 
			// packageTreeViewLabel
			// 
			this.packageTreeViewLabel.AutoSize = true;
			this.packageTreeViewLabel.Location = new System.Drawing.Point(12, 1);
			this.packageTreeViewLabel.Name = "packageTreeViewLabel";
			this.packageTreeViewLabel.Size = new System.Drawing.Size(123, 15);
			this.packageTreeViewLabel.TabIndex = 14;
            this.packageTreeViewLabel.Text = "Please select packages to synchronise:";

            // 
            // projectTreeView
            // 
            this.projectTreeView.Location = new System.Drawing.Point(234, 19);
            this.projectTreeView.Name = "projectTreeView";
            this.projectTreeView.Size = new System.Drawing.Size(210, 199);
            this.projectTreeView.TabIndex = 13;
            this.projectTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.projectTreeView_AfterSelect);
            // 
            // projectTreeViewLabel
            // 
            this.projectTreeViewLabel.AutoSize = true;
            this.projectTreeViewLabel.Location = new System.Drawing.Point(234, 1);
            this.projectTreeViewLabel.Name = "projectTreeViewLabel";
            this.projectTreeViewLabel.Size = new System.Drawing.Size(123, 15);
            this.projectTreeViewLabel.TabIndex = 14;
            this.projectTreeViewLabel.Text = "Please select destination project:";

            this.synchroniseButton.Text = "Synchronise";

            this.panel1.Controls.Add(this.packageTreeViewLabel);
            this.panel1.Controls.Add(this.packageTreeView);
            this.panel1.Controls.Add(this.projectTreeViewLabel);
            this.panel1.Controls.Add(this.projectTreeView);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void removePhase1()
        {
            this.panel1.Controls.Remove(this.packageTreeViewLabel);
            this.panel1.Controls.Remove(this.packageTreeView);
            this.panel1.Controls.Remove(this.projectTreeViewLabel);
            this.panel1.Controls.Remove(this.projectTreeView);
        }

        // The passwords are saved encrypted for the current user, not as plain text. A value that
        // does not decrypt (none saved yet, or one saved as plain text) gives an empty field.
        private static string protect(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        private static string unprotect(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void addLine(string text)
        {
            // Set the current caret position to the end
            progressTextBox.SelectionColor = Color.Black;
            progressTextBox.AppendText(text + Environment.NewLine);

            // Scroll it automatically
            progressTextBox.ScrollToCaret();
            this.Refresh();
        }

        private void addErrorLine(string text)
        {
            // Set the current caret position to the end
            progressTextBox.SelectionColor = Color.Red;
            progressTextBox.AppendText(text + Environment.NewLine);

            // Scroll it automatically
            progressTextBox.ScrollToCaret();
            this.Refresh();
        }


        public void packageTreeView_AfterExpand(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            if (e.Node.Nodes.Count == 1 && (string)e.Node.Nodes[0].Tag == "dummy")
            {
                ((PackageTreeNode)e.Node).load();
            }
        }

        // recursively find checked packages
        private System.Collections.ArrayList findSelectedPackages(PackageTreeNode treeNode)
        {
            System.Collections.ArrayList selectedPackages = new System.Collections.ArrayList();

            if (treeNode.Checked)
            {
                selectedPackages.Add(treeNode.package);
            }

            foreach (PackageTreeNode childNode in treeNode.Nodes)
            {
                System.Collections.ArrayList selectedChildPackages = findSelectedPackages(childNode);

                foreach (EA.Package package in selectedChildPackages)
                {
                    selectedPackages.Add(package);
                }
            }

            return selectedPackages;
        }

        public void projectTreeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            TreeView treeView = (TreeView)sender;

            TreeNode selectedNode = treeView.SelectedNode;
            TreeNode parentNode = selectedNode.Parent;

            if (selectedNode != null && selectedNode.Text == "Add new project")
            {
                AddProjectForm addProjectForm = new AddProjectForm(alsarexAPI, parentNode.Text, int.Parse(parentNode.Name));

                addProjectForm.ShowDialog();

                if (addProjectForm.getNewObjectID() != 0)
                {
                    // add new project node
                    TreeNode newNode = new System.Windows.Forms.TreeNode();
                    newNode.Name = addProjectForm.getNewObjectID().ToString();
                    newNode.Text = addProjectForm.getProjectName();
                    parentNode.Nodes.Insert(selectedNode.Index, newNode);
                    treeView.SelectedNode = newNode;

                    // apply project icon
                    if (projectImageIndex == -1)
                    {
                        // cache project icon
                        Image image = alsarexAPI.getImage("images/icon_project.png");
                        if (image != null)
                        {
                            imageList.Images.Add(image);
                            projectImageIndex = imageList.Images.Count - 1;

                            newNode.ImageIndex = projectImageIndex;
                            newNode.SelectedImageIndex = projectImageIndex;
                        }
                    }
                    else
                    {
                        // use cached project icon
                        newNode.ImageIndex = projectImageIndex;
                    }

                    // load new tree nodes
                    addAlsarexNodes(addProjectForm.getNewObjectID(), newNode, false, false, true);
                }
                else
                {
                    treeView.SelectedNode = null;
                }
            }

            if (selectedNode != null && selectedNode.Text == "Add new sub-project")
            {
                AddSubProjectForm addSubProjectForm = new AddSubProjectForm(alsarexAPI, parentNode.Text, int.Parse(parentNode.Name));

                addSubProjectForm.ShowDialog();

                if (addSubProjectForm.getNewObjectID() != 0)
                {
                    // add new project node
                    TreeNode newNode = new System.Windows.Forms.TreeNode();
                    newNode.Name = addSubProjectForm.getNewObjectID().ToString();
                    newNode.Text = addSubProjectForm.getSubProjectName();
                    parentNode.Nodes.Insert(selectedNode.Index, newNode);
                    treeView.SelectedNode = newNode;

                    // apply project icon
                    if (subprojectImageIndex == -1)
                    {
                        // cache project icon
                        Image image = alsarexAPI.getImage("images/icon_subproject.png");
                        if (image != null)
                        {
                            imageList.Images.Add(image);
                            subprojectImageIndex = imageList.Images.Count - 1;

                            newNode.ImageIndex = subprojectImageIndex;
                            newNode.SelectedImageIndex = subprojectImageIndex;
                        }
                    }
                    else
                    {
                        // use cached project icon
                        newNode.ImageIndex = subprojectImageIndex;
                    }
                    // load new tree nodes
                    addAlsarexNodes(addSubProjectForm.getNewObjectID(), newNode, false, false, true);
                }
                else
                {
                    treeView.SelectedNode = null;
                }
            }
        }



        private void synchroniseButton_Click(object sender, EventArgs e)
        {
            switch (phase)
            {
                case 0:
                    progressTextBox.ResetText();

                    alsarexAPI = new AlsarexAPI(serverURL.Text, proxyServer.Text, proxyUsername.Text, proxyPassword.Text);
                   
                    addLine("Logging in...");
                    alsarexAPI.login(username.Text, password.Text,
                        delegate(int user_obj_id)
                        {
                            loggedIn = true;

                            // persist settings
                            Properties.Settings.Default.url = serverURL.Text;
                            Properties.Settings.Default.username = username.Text;
                            Properties.Settings.Default.password = protect(password.Text);
                            Properties.Settings.Default.proxy_server = proxyServer.Text;
                            Properties.Settings.Default.proxy_username = proxyUsername.Text;
                            Properties.Settings.Default.proxy_password = protect(proxyPassword.Text);
                            Properties.Settings.Default.Save();

                            removePhase0();
                            addPhase1();

                            addLine("Retrieving user details...");
                            alsarexAPI.getObjectDetails(user_obj_id,
                                delegate(Dictionary<string, string> user_details)
                                {
                                    organisation_obj_id = int.Parse(user_details["parent"]);

                                    addLine("Retrieving organisation[" + organisation_obj_id + "] details...");
                                    alsarexAPI.getObjectDetails(organisation_obj_id,
                                        delegate(Dictionary<string, string> organisation_details)
                                        {
                                            addLine("Retrieved organisation details:");
                                            // Create top level project_tree nodes
                                            TreeNode organisationNode = new System.Windows.Forms.TreeNode();
                                            organisationNode.Name = organisation_details["obj_id"];
                                            organisationNode.Text = organisation_details["name"];
                                            projectTreeView.Nodes.Add(organisationNode);

                                            // cache organisation icon
                                            Image organisationIconImage = alsarexAPI.getImage(organisation_details["icon_url"]);
                                            if (organisationIconImage != null)
                                            {
                                                imageList.Images.Add(organisationIconImage);
                                                organisationImageIndex = imageList.Images.Count - 1;

                                                organisationNode.ImageIndex = organisationImageIndex;
                                                organisationNode.SelectedImageIndex = organisationImageIndex;
                                            }

                                            // load project_tree nodes recursively
                                            addAlsarexNodes(int.Parse(organisation_details["obj_id"]), organisationNode, true, true, false);

                                            // expand
                                            organisationNode.Expand();

                                            // add image list to project_tree
                                            projectTreeView.ImageList = imageList;

                                        },
                                        delegate(String errorMessage)
                                        {
                                            addErrorLine("ERROR: " + errorMessage);
                                        }
                                    );


                                    // Create top level package_tree nodes
                                    foreach (EA.Package package in Repository.Models)
                                    {
                                        TreeNode packageNode = new PackageTreeNode(package);
                                        packageTreeView.Nodes.Add(packageNode);
                                        packageTreeView.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.packageTreeView_AfterExpand);
                                    }
                                },
                                delegate(String errorMessage)
                                {
                                    addErrorLine("ERROR: " + errorMessage);
                                }
                            );

                        },
                        delegate(String errorMessage)
                        {
                            addErrorLine("ERROR: " +errorMessage);
                        }
                    );


                    break;

                case 1:
                    // find selected packages
                    System.Collections.ArrayList selectedPackages = new System.Collections.ArrayList();

                    foreach (PackageTreeNode treeNode in packageTreeView.Nodes)
                    {
                        System.Collections.ArrayList checkedPackages = findSelectedPackages(treeNode);

                        foreach (EA.Package package in checkedPackages)
                        {
                            selectedPackages.Add(package);
                        }
                    }

                    if (selectedPackages.Count == 0)
                    {
                        MessageBox.Show("Please select at least one package to synchronise to Alsarex");
                        return;
                    }

                    // find destination project
                    TreeNode destinationNode = this.projectTreeView.SelectedNode;
                    if (destinationNode != null && int.Parse(destinationNode.Name) != organisation_obj_id)
                    {
                        int destination_obj_id = int.Parse(destinationNode.Name);

                        removePhase1();

                        addLine("Selected " + destinationNode.Text + "[" + destinationNode.Name + "]");
                        synchroniseProject(destination_obj_id, selectedPackages);

                        cancelButton.Text = "Close";
                        panel1.Controls.Remove(synchroniseButton);
                        Repository.BatchAppend = false;
                    }
                    else
                    {
                        MessageBox.Show("Please select the program or project you want to synchronise package(s) to");
                    }
                    break;
            }
        }


        #region EA subroutines

        protected void addAlsarexNodes(int parent_obj_id, TreeNode parentNode, bool include_programs, bool include_projects, bool include_subprojects)
        {
            Dictionary<string, string> attributes = new Dictionary<string, string>();

            if (include_programs)
            {
                addLine("Listing programs for parent[" + parent_obj_id + "]...");
                attributes.Clear();
                attributes.Add("0", "PROGRAM");
                alsarexAPI.call(parent_obj_id, "listChildrenOfType", attributes, true,
                    delegate(Object results)
                    {
                        Dictionary<string, object> objects = (Dictionary<string, object>)results;
                        foreach (KeyValuePair<string, object> pair in objects)
                        {
                            Dictionary<string, string> child = (Dictionary<string, string>)pair.Value;

                            TreeNode childNode = new System.Windows.Forms.TreeNode();
                            childNode.Name = child["obj_id"];
                            childNode.Text = child["name"];
                            parentNode.Nodes.Add(childNode);

                            // apply project icon
                            if (programImageIndex == -1)
                            {
                                // cache project icon
                                Image image = alsarexAPI.getImage(child["icon_url"]);
                                if (image != null)
                                {
                                    imageList.Images.Add(image);
                                    programImageIndex = imageList.Images.Count - 1;
                                    childNode.ImageIndex = programImageIndex;
                                    childNode.SelectedImageIndex = programImageIndex;
                                }
                            }
                            else
                            {
                                // use cached project icon
                                childNode.ImageIndex = programImageIndex;
                            }

                            // load new tree nodes
                            addAlsarexNodes(int.Parse(child["obj_id"]), childNode, true, true, false);
                        }
                    },
                    delegate(String errorMessage)
                    {
                        addErrorLine("ERROR: " + errorMessage);
                    }
                );
            }

            if (include_projects)
            {
                addLine("Listing projects for parent[" + parent_obj_id + "]...");
                attributes.Clear();
                attributes.Add("0", "PROJECT");
                alsarexAPI.call(parent_obj_id, "listChildrenOfType", attributes, true,
                    delegate(Object results)
                    {
                        Dictionary<string, object> objects = (Dictionary<string, object>)results;
                        foreach (KeyValuePair<string, object> pair in objects)
                        {
                            Dictionary<string, string> child = (Dictionary<string, string>)pair.Value;

                            TreeNode childNode = new System.Windows.Forms.TreeNode();
                            childNode.Name = child["obj_id"];
                            childNode.Text = child["name"];
                            parentNode.Nodes.Add(childNode);

                            // apply project icon
                            if (projectImageIndex == -1)
                            {
                                // cache project icon
                                Image image = alsarexAPI.getImage(child["icon_url"]);
                                if (image != null)
                                {
                                    imageList.Images.Add(image);
                                    projectImageIndex = imageList.Images.Count - 1;
                                    childNode.ImageIndex = projectImageIndex;
                                    childNode.SelectedImageIndex = projectImageIndex;
                                }
                            }
                            else
                            {
                                // use cached project icon
                                childNode.ImageIndex = projectImageIndex;
                            }

                            // load new tree nodes
                            addAlsarexNodes(int.Parse(child["obj_id"]), childNode, false, false, true);
                        }

                        // load add new project node
                        TreeNode addProjectNode = new System.Windows.Forms.TreeNode();
                        addProjectNode.Name = parent_obj_id.ToString();
                        addProjectNode.Text = "Add new project";
                        if (addProjectImageIndex == -1)
                        {
                            // cache icon
                            Image newIconImage = alsarexAPI.getImage("images/new.png");
                            if (newIconImage != null)
                            {
                                imageList.Images.Add(newIconImage);
                                addProjectImageIndex = imageList.Images.Count - 1;

                                addProjectNode.ImageIndex = addProjectImageIndex;
                                addProjectNode.SelectedImageIndex = addProjectImageIndex;
                            }
                        }
                        else
                        {
                            // use cached new icon
                            addProjectNode.ImageIndex = addProjectImageIndex;
                        }
                        parentNode.Nodes.Add(addProjectNode);
                    },
                    delegate(String errorMessage)
                    {
                        addErrorLine("ERROR: " + errorMessage);
                    }
                );
            }

            if (include_subprojects)
            {
                addLine("Listing sub-projects for parent[" + parent_obj_id + "]...");
                attributes.Clear();
                attributes.Add("0", "SUBPROJECT");
                alsarexAPI.call(parent_obj_id, "listChildrenOfType", attributes, true,
                    delegate(Object results)
                    {
                        Dictionary<string, object> objects = (Dictionary<string, object>)results;
                        foreach (KeyValuePair<string, object> pair in objects)
                        {
                            Dictionary<string, string> child = (Dictionary<string, string>)pair.Value;

                            TreeNode childNode = new System.Windows.Forms.TreeNode();
                            childNode.Name = child["obj_id"];
                            childNode.Text = child["name"];
                            parentNode.Nodes.Add(childNode);

                            // apply project icon
                            if (subprojectImageIndex == -1)
                            {
                                // cache project icon
                                Image image = alsarexAPI.getImage(child["icon_url"]);
                                if (image != null)
                                {
                                    imageList.Images.Add(image);
                                    subprojectImageIndex = imageList.Images.Count - 1;
                                    childNode.ImageIndex = subprojectImageIndex;
                                    childNode.SelectedImageIndex = subprojectImageIndex;
                                }
                            }
                            else
                            {
                                // use cached project icon
                                childNode.ImageIndex = subprojectImageIndex;
                            }

                            // load new tree nodes
                            addAlsarexNodes(int.Parse(child["obj_id"]), childNode, false, false, true);
                        }

                        // load add new sub-project node
                        TreeNode addSubProjectNode = new System.Windows.Forms.TreeNode();
                        addSubProjectNode.Name = parent_obj_id.ToString();
                        addSubProjectNode.Text = "Add new sub-project";
                        if (addSubProjectImageIndex == -1)
                        {
                            // cache icon
                            Image newIconImage = alsarexAPI.getImage("images/new.png");
                            if (newIconImage != null)
                            {
                                imageList.Images.Add(newIconImage);
                                addSubProjectImageIndex = imageList.Images.Count - 1;

                                addSubProjectNode.ImageIndex = addSubProjectImageIndex;
                                addSubProjectNode.SelectedImageIndex = addSubProjectImageIndex;
                            }
                        }
                        else
                        {
                            // use cached new icon
                            addSubProjectNode.ImageIndex = addSubProjectImageIndex;
                        }
                        parentNode.Nodes.Add(addSubProjectNode);
                    },
                    delegate(String errorMessage)
                    {
                        addErrorLine("ERROR: " + errorMessage);
                    }
                );
            }
        }
        
        protected void synchroniseProject(int destination_obj_id, System.Collections.ArrayList selectedPackages)
        {
            Dictionary<string, int> obj_id_map = new Dictionary<string, int>();
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            Dictionary<string, string> listAttributes = new Dictionary<string, string>();

            Repository.BatchAppend = true;

            // list contents in destination project
            addLine("Listing folders for parent[" + destination_obj_id + "]...");
            listAttributes.Clear();
            listAttributes.Add("0", "FOLDER");
            alsarexAPI.call(destination_obj_id, "listChildrenOfType", listAttributes, true,
                 delegate(Object results)
                 {
                    Dictionary<string, int> alsarex_package_names = new Dictionary<string, int>();

                    Dictionary<string, object> objects = (Dictionary<string, object>)results;
                    foreach (KeyValuePair<string, object> pair in objects)
                    {
                        Dictionary<string, string> child = (Dictionary<string, string>)pair.Value;

                        int folder_obj_id = int.Parse(child["obj_id"]);
                        string folderName = child["name"];

                        alsarex_package_names[folderName] = folder_obj_id;
                    }

                    // synchronise selected folders
                    foreach (EA.Package package in selectedPackages)
                    {
                        int folder_obj_id;

                        // does the package already exist?
                        if (alsarex_package_names.TryGetValue(package.Name, out folder_obj_id))
                        {
                            addLine("Folder \"" + package.Name + "\" already exists. Updating...");

                            // remember obj_id
                            obj_id_map[package.Name] = folder_obj_id;

                            // update package
                            attributes.Clear();
                            attributes.Add("description", package.Notes);
                            alsarexAPI.lockAndUpdateObjectDetails(folder_obj_id, attributes,
                                delegate(Dictionary<string, string> object_details)
                                {
                                    addLine("Folder updated successfully");

                                    // recursively synchronise folder contents
                                    Dictionary<string, int> new_obj_id_map = synchronisePackage(folder_obj_id, package);

                                    // merge obj_id map
                                    foreach(KeyValuePair<string, int> pair in new_obj_id_map)
                                    {
                                        obj_id_map[pair.Key] = pair.Value;
                                    }                                    
                                },
                                delegate(String errorMessage)
                                {
                                    addErrorLine("ERROR: " + errorMessage);
                                }
                            );
                        }
                        else
                        {
                            addLine("Adding folder \"" + package.Name + "\" to [" + destination_obj_id + "]...");

                            // create new package
                            attributes.Clear();
                            attributes.Add("name", package.Name);
                            attributes.Add("description", package.Notes);
                            alsarexAPI.createObject(destination_obj_id, "FOLDER", attributes,
                                delegate(int new_obj_id)
                                {
                                    // remember obj_id
                                    obj_id_map[package.Name] = new_obj_id;

                                    addLine("New folder created: " + new_obj_id);

                                    // recursively synchronise folder contents
                                    Dictionary<string, int> new_obj_id_map = synchronisePackage(new_obj_id, package);

                                    // merge obj_id map
                                    foreach (KeyValuePair<string, int> pair in new_obj_id_map)
                                    {
                                        obj_id_map[pair.Key] = pair.Value;
                                    }

                                },
                                delegate(String errorMessage)
                                {
                                    addErrorLine("ERROR: " + errorMessage);
                                }
                            );
                        }
                    }
                },
                delegate(String errorMessage)
                {
                    addErrorLine("ERROR: " + errorMessage);
                }
            );

            // recursively synchronise connectors
            foreach (EA.Package package in selectedPackages)
            {
                synchroniseConnectors(destination_obj_id, package, obj_id_map);
            }
        }

        protected Dictionary<string, int> synchronisePackage(int destination_obj_id, EA.Package package)
        {
            Dictionary<string, int> obj_id_map = new Dictionary<string, int>();
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            Dictionary<string, string> listAttributes = new Dictionary<string, string>();

            // list requirements in destination project
            addLine("Listing requirements for parent[" + destination_obj_id + "]...");
            listAttributes.Clear();
            listAttributes.Add("0", "REQUIREMENT");

            alsarexAPI.call(destination_obj_id, "listChildrenOfType", listAttributes, true,
                delegate(Object results)
                {
                    Dictionary<string, int> requirements = new Dictionary<string, int>();
                    Dictionary<string, object> objects = (Dictionary<string, object>)results;
                    foreach (KeyValuePair<string, object> pair in objects)
                    {
                        Dictionary<string, string> child = (Dictionary<string, string>)pair.Value;
                        int requirement_obj_id = int.Parse(child["obj_id"]);
                        string reference = child["reference"];

                        requirements[reference] = requirement_obj_id;
                    }

                    // synchronise requirements
                    foreach (EA.Element element in package.Elements)
                    {
                        if (element.Type == "Requirement")
                        {
                            if (element.Alias != "")
                            {
                                int requirement_obj_id;

                                // does the requirement already exist?
                                if (requirements.TryGetValue(element.Alias, out requirement_obj_id))
                                {
                                    addLine("Requirement \"" + element.Alias + "\" already exists. Updating...");

                                    // remember obj_id
                                    obj_id_map[element.Alias] = requirement_obj_id;

                                    int priority;
                                    switch (element.Priority)
                                    {
                                    case "High":
                                        priority = 0;
                                        break;
                                    case "Medium":
                                        priority = 5;
                                        break;
                                    case "Low":
                                        priority = 10;
                                        break;
                                    default:
                                        priority = 0;
                                        break;
                                    }

                                    // update requirement
                                    attributes.Clear();
                                    attributes.Add("category", element.Stereotype);
                                    attributes.Add("description", "<b>" + element.Name + "</b>\n\n" + element.Notes);
                                    attributes.Add("priority", "" + priority);

                                    alsarexAPI.lockAndUpdateObjectDetails(requirement_obj_id, attributes,
                                        delegate(Dictionary<string, string> object_details)
                                        {
                                            addLine("Requirement updated successfully");
                                        },
                                        delegate(String errorMessage)
                                        {
                                            addErrorLine("ERROR: " + errorMessage);
                                        }
                                    );
                                }
                                else
                                {
                                    addLine("Adding requirement \"" + element.Alias + "\" to [" + destination_obj_id + "]...");
                                    addLine("   Name = \"" + element.Name + "\"");
                                    addLine("   Status = \"" + element.Status + "\"");

                                    // use priority values: 0 (high), 5 (medium), 10 (low)
                                    int priority;
                                    switch (element.Priority)
                                    {
                                        case "High":
                                            priority = 0;
                                            break;
                                        case "Medium":
                                            priority = 5;
                                            break;
                                        case "Low":
                                            priority = 10;
                                            break;
                                        default:
                                            priority = 0;
                                            break;
                                    }
                                    // create new requirement
                                    attributes.Clear();
                                    attributes.Add("category", element.Stereotype);
                                    attributes.Add("reference", element.Alias);
                                    attributes.Add("description", "<b>" + element.Name + "</b>\n\n" + element.Notes);
                                    attributes.Add("priority", "" + priority);
                                    attributes.Add("status", element.Status);
                                    alsarexAPI.createObject(destination_obj_id, "REQUIREMENT", attributes,
                                        delegate(int new_obj_id)
                                        {
                                            // remember obj_id
                                            obj_id_map[element.Alias] = new_obj_id;

                                            addLine("New requirement created: " + new_obj_id);
                                        },
                                        delegate(String errorMessage)
                                        {
                                            addErrorLine("ERROR: " + errorMessage);
                                        }
                                    );
                                }
                            }
                            else
                            {
                                addErrorLine("ERROR: No alias set for requirement \"" + element.Name + "\" - cannot add it in Alsarex");
                            }
                        }
                        else if (element.Type == "UseCase")
                        {
                            if (element.Alias != "")
                            {
                                int requirement_obj_id;

                                // does the use case already exist?
                                if (requirements.TryGetValue(element.Alias, out requirement_obj_id))
                                {
                                    addLine("Use Case \"" + element.Alias + "\" already exists. Updating...");

                                    // remember obj_id
                                    obj_id_map[element.Alias] = requirement_obj_id;

                                    int priority;
                                    switch (element.Priority)
                                    {
                                        case "High":
                                            priority = 0;
                                            break;
                                        case "Medium":
                                            priority = 5;
                                            break;
                                        case "Low":
                                            priority = 10;
                                            break;
                                        default:
                                            priority = 0;
                                            break;
                                    }

                                    // update requirement
                                    attributes.Clear();
                                    attributes.Add("category", element.Stereotype);
                                    attributes.Add("description", "<b>" + element.Name + "</b>\n\n" + element.Notes);
                                    attributes.Add("priority", "" + priority);

                                    alsarexAPI.lockAndUpdateObjectDetails(requirement_obj_id, attributes,
                                        delegate(Dictionary<string, string> object_details)
                                        {
                                            addLine("Use Case updated successfully");
                                        },
                                        delegate(String errorMessage)
                                        {
                                            addErrorLine("ERROR: " + errorMessage);
                                        }
                                    );

                                    // update scenarios and requirements
                                    Dictionary<string, int> new_obj_id_map = synchroniseUseCase(destination_obj_id, requirement_obj_id, requirements, element);

                                    // merge obj_id map
                                    foreach (KeyValuePair<string, int> pair in new_obj_id_map)
                                    {
                                        obj_id_map[pair.Key] = pair.Value;
                                    }
                                }
                                else
                                {
                                    addLine("Adding Use Case \"" + element.Alias + "\" to [" + destination_obj_id + "]...");
                                    addLine("   Name = \"" + element.Name + "\"");
                                    addLine("   Status = \"" + element.Status + "\"");

                                    // use priority values: 0 (high), 5 (medium), 10 (low)
                                    int priority;
                                    switch (element.Priority)
                                    {
                                        case "High":
                                            priority = 0;
                                            break;
                                        case "Medium":
                                            priority = 5;
                                            break;
                                        case "Low":
                                            priority = 10;
                                            break;
                                        default:
                                            priority = 0;
                                            break;
                                    }
                                    // create new requirement
                                    attributes.Clear();
                                    attributes.Add("category", element.Stereotype);
                                    attributes.Add("reference", element.Alias);
                                    attributes.Add("description", "<b>" + element.Name + "</b>\n\n" + element.Notes);
                                    attributes.Add("priority", "" + priority);
                                    attributes.Add("status", element.Status);
                                    alsarexAPI.createObject(destination_obj_id, "REQUIREMENT", attributes,
                                        delegate(int new_obj_id)
                                        {
                                            // remember obj_id
                                            obj_id_map[element.Alias] = new_obj_id;

                                            addLine("New usecase created: " + new_obj_id);

                                            // update scenarios and requirements
                                            Dictionary<string, int> new_obj_id_map = synchroniseUseCase(destination_obj_id, new_obj_id, requirements, element);

                                            // merge obj_id map
                                            foreach (KeyValuePair<string, int> pair in new_obj_id_map)
                                            {
                                                obj_id_map[pair.Key] = pair.Value;
                                            }
                                        },
                                        delegate(String errorMessage)
                                        {
                                            addErrorLine("ERROR: " + errorMessage);
                                        }
                                    );
                                }
                            }
                            else
                            {
                                addErrorLine("ERROR: No alias set for Use Case \"" + element.Name + "\" - cannot add it in Alsarex");
                            }
                        }
                    }
                },
                delegate(String errorMessage)
                {
                    addErrorLine("ERROR: " + errorMessage);
                }
            );

            // list folders in destination project

            addLine("Listing folders for parent[" + destination_obj_id + "]...");
            listAttributes.Clear();
            listAttributes.Add("0", "FOLDER");

            alsarexAPI.call(destination_obj_id, "listChildrenOfType", listAttributes, true,
                delegate(Object results)
                {
                    Dictionary<string, int> folders = new Dictionary<string, int>();

                    Dictionary<string, object> objects = (Dictionary<string, object>)results;
                    foreach (KeyValuePair<string, object> pair in objects)
                    {
                        Dictionary<string, string> child = (Dictionary<string, string>)pair.Value;

                        int folder_obj_id = int.Parse(child["obj_id"]);
                        string folderName = child["name"];

                        folders[folderName] = folder_obj_id;
                    }

                    // synchronise selected folders
                    foreach (EA.Package child in package.Packages)
                    {
                        int folder_obj_id;

                        // does the folder already exist?
                        if (folders.TryGetValue(child.Name, out folder_obj_id))
                        {
                            addLine("Folder \"" + child.Name + "\" already exists. Updating...");

                            // remember obj_id
                            obj_id_map[child.Name] = folder_obj_id;

                            // update folder
                            attributes.Clear();
                            attributes.Add("description", child.Notes);
                            alsarexAPI.lockAndUpdateObjectDetails(folder_obj_id, attributes,
                                delegate(Dictionary<string, string> object_details)
                                {
                                    addLine("Folder updated successfully");

                                    // recursively synchronise folder packages and requirements
                                    Dictionary<string, int> new_obj_id_map = synchronisePackage(folder_obj_id, child);

                                    // merge obj_id map
                                    foreach (KeyValuePair<string, int> pair in new_obj_id_map)
                                    {
                                        obj_id_map[pair.Key] = pair.Value;
                                    }                                    

                                },
                                delegate(String errorMessage)
                                {
                                    addErrorLine("ERROR: " + errorMessage);
                                }
                            );
                        }
                        else
                        {
                            addLine("Adding folder \"" + child.Name + "\" to [" + destination_obj_id + "]...");

                            // create new folder
                            attributes.Clear();
                            attributes.Add("name", child.Name);
                            attributes.Add("description", child.Notes);
                            alsarexAPI.createObject(destination_obj_id, "FOLDER", attributes,
                                delegate(int new_obj_id)
                                {
                                    // remember obj_id
                                    obj_id_map[child.Name] = new_obj_id;

                                    addLine("New folder created: " + new_obj_id);

                                    // recursively synchronise folder packages and requirements
                                    Dictionary<string, int> new_obj_id_map = synchronisePackage(new_obj_id, child);

                                    // merge obj_id map
                                    foreach (KeyValuePair<string, int> pair in new_obj_id_map)
                                    {
                                        obj_id_map[pair.Key] = pair.Value;
                                    }

                                },
                                delegate(String errorMessage)
                                {
                                    addErrorLine("ERROR: " + errorMessage);
                                }
                            );
                        }
                    }
                },
                delegate(String errorMessage)
                {
                    addErrorLine("ERROR: " + errorMessage);
                }
            );

            return  obj_id_map;
        }

        protected Dictionary<string, int> synchroniseUseCase(int parent_obj_id, int usecase_obj_id, Dictionary<string, int> requirements, EA.Element usecase)
        {
            Dictionary<string, int> obj_id_map = new Dictionary<string, int>();
            Dictionary<string, string> attributes = new Dictionary<string, string>();

            // synchronise scenarios
            int scenario_obj_id = 0;
            foreach (EA.Scenario scenario in usecase.Scenarios)
            {
                if (scenario.Name != "")
                {
                    // requirement already exists?
                    if (requirements.TryGetValue(scenario.Name, out scenario_obj_id))
                    {
                        addLine("Scenario \"" + scenario.Name + "\" already exists. Updating...");

                        // remember obj_id
                        obj_id_map[scenario.Name] = scenario_obj_id;

                        // update requirement
                        attributes.Clear();
                        attributes.Add("category", "Scenario");
                        attributes.Add("description", scenario.Notes);
                        alsarexAPI.lockAndUpdateObjectDetails(scenario_obj_id, attributes,
                            delegate(Dictionary<string, string> object_details)
                            {
                                addLine("Scenario updated successfully");
                            },
                            delegate(String errorMessage)
                            {
                                addErrorLine("ERROR: " + errorMessage);
                            }
                        );
                    }
                    else
                    {
                        addLine("Adding scenario \"" + scenario.Name + "\" to [" + parent_obj_id + "]...");

                        // create new requirement
                        attributes.Clear();
                        attributes.Add("category", "Scenario");
                        attributes.Add("reference", scenario.Name);
                        attributes.Add("description", scenario.Notes);

                        alsarexAPI.createObject(parent_obj_id, "REQUIREMENT", attributes,
                            delegate(int new_obj_id)
                            {
                                // remember obj_id
                                obj_id_map[scenario.Name] = new_obj_id;

                                addLine("New scenario created: " + new_obj_id);
                            },
                            delegate(String errorMessage)
                            {
                                addErrorLine("ERROR: " + errorMessage);
                            }
                        );
                    }
                }
                else
                {
                    addErrorLine("ERROR: No name set for scenario \"" + scenario.Name + "\" - cannot add it in Alsarex");
                }
            }

            // connect requirements
            int requirement_obj_id = 0;
            foreach (EA.Element requirement in usecase.Requirements)
            {
                if (requirement.Alias != "")
                {
                    // does the requirement already exist?
                    if (requirements.TryGetValue(requirement.Alias, out requirement_obj_id))
                    {
                        addLine("Requirement \"" + requirement.Alias + "\" already exists. Updating...");

                        // remember obj_id
                        obj_id_map[requirement.Alias] = requirement_obj_id;

                        int priority;
                        switch (requirement.Priority)
                        {
                            case "High":
                                priority = 0;
                                break;
                            case "Medium":
                                priority = 5;
                                break;
                            case "Low":
                                priority = 10;
                                break;
                            default:
                                priority = 0;
                                break;
                        }

                        // update requirement
                        attributes.Clear();
                        attributes.Add("category", requirement.Stereotype);
                        attributes.Add("reference", requirement.Alias);
                        attributes.Add("description", "<b>" + requirement.Name + "</b>\n\n" + requirement.Notes);
                        attributes.Add("priority", "" + priority);

                        alsarexAPI.lockAndUpdateObjectDetails(requirement_obj_id, attributes,
                            delegate(Dictionary<string, string> object_details)
                            {
                                addLine("Requirement updated successfully");
                            },
                            delegate(String errorMessage)
                            {
                                addErrorLine("ERROR: " + errorMessage);
                            }
                        );

                    }
                    else
                    {
                        addLine("Adding requirement \"" + requirement.Alias + "\" to [" + parent_obj_id + "]...");
                        addLine("   Name = \"" + requirement.Name + "\"");

                        // use priority values: 0 (high), 5 (medium), 10 (low)
                        int priority;
                        switch (requirement.Priority)
                        {
                            case "High":
                                priority = 0;
                                break;
                            case "Medium":
                                priority = 5;
                                break;
                            case "Low":
                                priority = 10;
                                break;
                            default:
                                priority = 0;
                                break;
                        }
                        // create new requirement
                        attributes.Clear();
                        attributes.Add("category", requirement.Stereotype);
                        attributes.Add("reference", requirement.Alias);
                        attributes.Add("description", "<b>" + requirement.Name + "</b>\n\n" + requirement.Notes);
                        attributes.Add("priority", "" + priority);

                        alsarexAPI.createObject(parent_obj_id, "REQUIREMENT", attributes,
                            delegate(int new_obj_id)
                            {
                                // remember obj_id
                                obj_id_map[requirement.Alias] = new_obj_id;

                                addLine("New requirement created: " + new_obj_id);
                            },
                            delegate(String errorMessage)
                            {
                                addErrorLine("ERROR: " + errorMessage);
                            }
                        );
                    }
                }
                else
                {
                    addErrorLine("ERROR: No alias set for requirement \"" + requirement.Name + "\" - cannot add it in Alsarex");
                }
            }

            // synchronise elements
            foreach (EA.Element element in usecase.Elements)
            {
                if (element.Type == "Requirement")
                {
                    // element is a requirement?
                    if (element.Alias != "")
                    {
                        // does the requirement already exist?
                        if (requirements.TryGetValue(element.Alias, out requirement_obj_id))
                        {
                            addLine("Requirement \"" + element.Alias + "\" already exists. Updating...");

                            // remember obj_id
                            obj_id_map[element.Alias] = requirement_obj_id;

                            int priority;
                            switch (element.Priority)
                            {
                                case "High":
                                    priority = 0;
                                    break;
                                case "Medium":
                                    priority = 5;
                                    break;
                                case "Low":
                                    priority = 10;
                                    break;
                                default:
                                    priority = 0;
                                    break;
                            }

                            // update requirement
                            attributes.Clear();
                            attributes.Add("category", element.Stereotype);
                            attributes.Add("description", "<b>" + element.Name + "</b>\n\n" + element.Notes);
                            attributes.Add("priority", "" + priority);

                            alsarexAPI.lockAndUpdateObjectDetails(requirement_obj_id, attributes,
                                delegate(Dictionary<string, string> object_details)
                                {
                                    addLine("Requirement updated successfully");
                                },
                                delegate(String errorMessage)
                                {
                                    addErrorLine("ERROR: " + errorMessage);
                                }
                            );
                        }
                        else
                        {
                            addLine("Adding requirement \"" + element.Alias + "\" to [" + parent_obj_id + "]...");
                            addLine("   Name = \"" + element.Name + "\"");
                            addLine("   Status = \"" + element.Status + "\"");

                            // use priority values: 0 (high), 5 (medium), 10 (low)
                            int priority;
                            switch (element.Priority)
                            {
                                case "High":
                                    priority = 0;
                                    break;
                                case "Medium":
                                    priority = 5;
                                    break;
                                case "Low":
                                    priority = 10;
                                    break;
                                default:
                                    priority = 0;
                                    break;
                            }
                            // create new requirement
                            attributes.Clear();
                            attributes.Add("category", element.Stereotype);
                            attributes.Add("reference", element.Alias);
                            attributes.Add("description", "<b>" + element.Name + "</b>\n\n" + element.Notes);
                            attributes.Add("priority", "" + priority);
                            attributes.Add("status", element.Status);
                            alsarexAPI.createObject(parent_obj_id, "REQUIREMENT", attributes,
                                delegate(int new_obj_id)
                                {
                                    // remember obj_id
                                    obj_id_map[element.Alias] = new_obj_id;

                                    addLine("New requirement created: " + new_obj_id);
                                },
                                delegate(String errorMessage)
                                {
                                    addErrorLine("ERROR: " + errorMessage);
                                }
                            );
                        }
                    }
                    else
                    {
                        addErrorLine("ERROR: No alias set for requirement \"" + element.Name + "\" - cannot add it in Alsarex");
                    }
                }
            }

            return obj_id_map;
        }

        protected void synchroniseConnectors(int destination_obj_id, EA.Package package, Dictionary<string, int> obj_id_map)
        {
            // synchronise EA connetors
            foreach (EA.Element element in package.Elements)
            {
                if (element.Type == "Requirement" || element.Type == "UseCase")
                {
                    if (element.Alias != "")
                    {
                        int element_obj_id;

                        if (obj_id_map.TryGetValue(element.Alias, out element_obj_id))
                        {

                            // find connections
                            foreach (EA.Connector connector in element.Connectors)
                            {
                                EA.Element clientElement = Repository.GetElementByID(connector.ClientID);
                                EA.Element supplierElement = Repository.GetElementByID(connector.SupplierID);

                                int client_obj_id = 0;
                                int supplier_obj_id = 0;

                                if (!obj_id_map.TryGetValue(clientElement.Alias, out client_obj_id))
                                {
                                    addErrorLine("Could not find client obj_id for \"" + clientElement.Alias + "\"");

                                    // output connector info.
                                    addLine("   Connector type " + connector.Type);
                                    addLine("             metatype" + connector.MetaType);
                                    addLine("             stereotype" + connector.Stereotype);
                                    addLine("             supplier " + supplierElement.Alias + " obj_id=" + supplier_obj_id);
                                    addLine("             direction " + connector.Direction);
                                }

                                if (!obj_id_map.TryGetValue(supplierElement.Alias, out supplier_obj_id))
                                {
                                    addErrorLine("Could not find supplier obj_id for \"" + supplierElement.Alias + "\"");

                                    // output connector info.
                                    addLine("   Connector type " + connector.Type);
                                    addLine("             metatype" + connector.MetaType);
                                    addLine("             stereotype" + connector.Stereotype);
                                    addLine("             client " + clientElement.Alias + " obj_id=" + client_obj_id);
                                    addLine("             direction " + connector.Direction);
                                }

                                if (client_obj_id > 0 && supplier_obj_id > 0)
                                {

                                    // output connector info.
                                    addLine("   Connector type " + connector.Type);
                                    addLine("             metatype" + connector.MetaType);
                                    addLine("             stereotype" + connector.Stereotype);
                                    addLine("             client " + clientElement.Alias + " obj_id="+ client_obj_id);
                                    addLine("             supplier " + supplierElement.Alias + "obj_id=" + supplier_obj_id);
                                    addLine("             direction " + connector.Direction);

                                    if (connector.Direction == "Source -> Destination")
                                    {
                                        alsarexAPI.addDependency(client_obj_id, supplier_obj_id,
                                            delegate(int new_obj_id)
                                            {
                                                addLine("New dependency added: " + new_obj_id);
                                            },
                                            delegate(String errorMessage)
                                            {
                                                addErrorLine("ERROR: " + errorMessage);
                                            }
                                        );
                                    }
                                }

                            }

                            // is it a UseCase?
                            if (element.Type == "UseCase")
                            {
                                // find connections to scenarios
                                int scenario_obj_id =0;
                                foreach (EA.Scenario scenario in element.Scenarios)
                                {
                                    if (scenario.Name != "" && obj_id_map.TryGetValue(scenario.Name, out scenario_obj_id))
                                    {
                                        addLine("   Scenario connection");
                                        addLine("            name = \"" + scenario.Name + "\"");
                                        addLine("            obj_id = " + scenario_obj_id);

                                        alsarexAPI.addDependency(element_obj_id, scenario_obj_id,
                                            delegate(int new_obj_id)
                                            {
                                                addLine("New scenario dependency added: " + new_obj_id);
                                            },
                                            delegate(String errorMessage)
                                            {
                                                addErrorLine("ERROR: " + errorMessage);
                                            }
                                        );
                                    }
                                }

                                // find connections to requirements
                                int requirement_obj_id=0;
                                foreach (EA.Element requirement in element.Requirements)
                                {
                                    if (requirement.Alias != "" && obj_id_map.TryGetValue(requirement.Alias, out requirement_obj_id))
                                    {
                                        addLine("   Requirement connection");
                                        addLine("            alias = \"" + requirement.Alias + "\"");
                                        addLine("            obj_id = " + requirement_obj_id);

                                        alsarexAPI.addDependency(element_obj_id, requirement_obj_id,
                                            delegate(int new_obj_id)
                                            {
                                                addLine("New requirement dependency added: " + new_obj_id);
                                            },
                                            delegate(String errorMessage)
                                            {
                                                addErrorLine("ERROR: " + errorMessage);
                                            }
                                        );
                                    }
                                }
                            }

                        }
                        else
                        {
                            addErrorLine("Could not find obj_id for " + element.Type + " \"" + element.Alias + "\"");
                        }
                    }
                }
            }

            // find connectors in sub-packages
            foreach (EA.Package child in package.Packages)
            {
                int folder_obj_id;
                if (obj_id_map.TryGetValue(child.Name, out folder_obj_id))
                {
                    synchroniseConnectors(folder_obj_id, child, obj_id_map);
                }
                else
                {
                    addErrorLine("Could not find obj_id for folder \"" + child.Name + "\"");
                }
            }
        }
        #endregion

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
