/*
 * Collects a name for a new child object and asks AlsarexAPI to create it under the given parent,
 * with that name as its only attribute. The OK click hands createObject two callbacks. Success
 * stores the new id and sets DialogResult, and failure only writes to the red label. The protected
 * constructor lets a subclass reuse the same layout with another object type and label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EAAlsarexAddin {
	/// <summary>
	/// Dialog that names a new project under parentObjId and creates it on the server on OK. It
	/// closes once the server has created the object; a server error is shown and the dialog stays
	/// open. getNewObjectID() stays 0 unless an object was created.
	/// </summary>
	public class AddProjectForm : Form {
		private AlsarexAPI alsarexAPI;
		private int parentObjId;
		/// <summary>
		/// Object type sent to the server; the public constructor fixes it to "PROJECT".
		/// </summary>
		private string type;
		private int newObjectID = 0;

		private Label parentLabel;
		private TextBox projectName;
		private Label errorLabel;
		private Button okButton;
		private Button cancelButton;

		public AddProjectForm(AlsarexAPI alsarexAPI, string parentName, int parentObjId)
			: this(alsarexAPI, parentName, parentObjId, "PROJECT", "project") {
		}

		/// <summary>
		/// typeLabel only feeds the visible texts, so type and label can differ, e.g. "PROJECT"
		/// with "project" gives the title "Add new project".
		/// </summary>
		protected AddProjectForm(AlsarexAPI alsarexAPI, string parentName, int parentObjId, string type, string typeLabel) {
			this.alsarexAPI = alsarexAPI;
			this.parentObjId = parentObjId;
			this.type = type;

			parentLabel = new Label();
			parentLabel.Name = "parentLabel";
			parentLabel.Location = new Point(12, 12);
			parentLabel.Size = new Size(330, 15);
			parentLabel.Text = "Name of the new " + typeLabel + " in \"" + parentName + "\":";

			projectName = new TextBox();
			projectName.Name = "projectName";
			projectName.Location = new Point(12, 32);
			projectName.Size = new Size(330, 20);

			errorLabel = new Label();
			errorLabel.Name = "errorLabel";
			errorLabel.ForeColor = Color.Red;
			errorLabel.Location = new Point(12, 58);
			errorLabel.Size = new Size(330, 30);

			okButton = new Button();
			okButton.Name = "okButton";
			okButton.Text = "OK";
			okButton.Location = new Point(176, 92);
			okButton.Size = new Size(80, 23);
			okButton.Click += new EventHandler(okButton_Click);

			cancelButton = new Button();
			cancelButton.Name = "cancelButton";
			cancelButton.Text = "Cancel";
			cancelButton.Location = new Point(262, 92);
			cancelButton.Size = new Size(80, 23);
			// Only Cancel carries a DialogResult, so it closes the dialog by itself, while OK must
			// wait for the server's answer in okButton_Click.
			cancelButton.DialogResult = DialogResult.Cancel;

			Controls.Add(parentLabel);
			Controls.Add(projectName);
			Controls.Add(errorLabel);
			Controls.Add(okButton);
			Controls.Add(cancelButton);
			// Enter clicks OK and Escape clicks Cancel.
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(354, 127);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Add new " + typeLabel;
		}

		private void okButton_Click(object sender, EventArgs e) {
			// The text is sent as typed; an empty name is not checked here.
			Dictionary<string,string> attributes = new Dictionary<string,string>();
			attributes.Add("name", projectName.Text);
			alsarexAPI.createObject(parentObjId, type, attributes,
			            delegate(int new_obj_id) {
			            	newObjectID = new_obj_id;
			            	// Any DialogResult other than None closes a dialog shown with
			            	// ShowDialog.
			            	DialogResult = DialogResult.OK;
			            },
			            delegate(string errorMessage) {
			            	// Replaces the previous message and leaves newObjectID untouched, so a
			            	// failed attempt still reports 0.
			            	errorLabel.Text = "ERROR: " + errorMessage;
			            });
		}

		public int getNewObjectID() {
			return newObjectID;
		}

		public string getProjectName() {
			return projectName.Text;
		}
	}
}
