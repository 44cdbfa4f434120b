/*
 * UI tests that drive the Synchronise window and the add-project dialogs against the WithServer
 * server, with a repository opened from sample.xml. login fills the fields and clicks the
 * synchronise button, which logs in the first time. Later clicks, with packages checked and a
 * project selected, run the synchronisation. Forms that open during an action are handled by a
 * whenShown callback set up before that action. Results are read back through a separate
 * listChildrenOfType call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EAAlsarexAddin.Tests {
	public class SynchroniseTests : WithServer {
		private EA.Repository repository = new EA.Repository();
		/// <summary>
		/// Every form a test creates goes here so that Dispose releases it even when an assertion
		/// fails midway.
		/// </summary>
		private List<Form> windows = new List<Form>();

		public SynchroniseTests() {
			// xUnit builds a new instance for each test, so every test starts from the file.
			repository.OpenFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.xml"));
		}

		public override void Dispose() {
			foreach (Form window in windows)
				window.Dispose();
			base.Dispose();
		}

		private Synchronise login(string password) {
			Synchronise window = new Synchronise(repository);
			windows.Add(window);
			window.Show();
			find<TextBox>(window, "serverURL").Text = url;
			find<TextBox>(window, "username").Text = "demo";
			find<MaskedTextBox>(window, "password").Text = password;
			// Every field is set explicitly, because a new window is prefilled from saved
			// settings, as LoginShowsTheProjectTreeAndSavesTheSettings checks.
			find<TextBox>(window, "proxyServer").Text = "";
			find<TextBox>(window, "proxyUsername").Text = "";
			find<TextBox>(window, "proxyPassword").Text = "";
			find<Button>(window, "synchroniseButton").PerformClick();
			return window;
		}

		private static string[] texts(TreeNodeCollection nodes) {
			return nodes.Cast<TreeNode>().Select(node => node.Text).ToArray();
		}

		// The child of parent_obj_id of the given type whose name (or reference) is key.
		private static Dictionary<string,string> child(AlsarexAPI api, int parent_obj_id, string type, string key) {
			// No error callback is given; if the call fails, children stays null and the next line
			// throws.
			Dictionary<string,object> children = null;
			api.call(parent_obj_id, "listChildrenOfType", new Dictionary<string,string> { { "0", type } }, true,
			         result => children = (Dictionary<string,object>) result, null);
			// ContainsValue matches key against any attribute, and Single throws unless exactly
			// one child matches.
			return children.Values.Cast<Dictionary<string,string>>().Single(c => c.ContainsValue(key));
		}

		[Fact]
		public void MenuClickShowsTheWindowForTheRepository() {
			Addin addin = new Addin();
			Assert.Equal("", addin.EA_Connect(repository));
			string item = (string) addin.EA_GetMenuItems(repository, "MainMenu", "");
			string title = null;
			// Set up before the click that opens the window; the callback records the title and
			// closes the window.
			whenShown<Synchronise>(window => {
				title = window.Text;
				window.Close();
			});
			addin.EA_MenuClick(repository, "MainMenu", "", item);
			Assert.Equal("Synchronise - EA Alsarex Add-in version 1.0", title);
		}

		[Fact]
		public void LoginShowsTheProjectTreeAndSavesTheSettings() {
			Synchronise window = login("demo");
			TreeNode organisation = find<TreeView>(window, "projectTreeView").Nodes[0];
			Assert.Equal("Example Organisation", organisation.Text);
			Assert.Equal(new[] { "Example Program", "Organisation Project", "Add new project" }, texts(organisation.Nodes));
			Assert.Equal(new[] { "Program Project", "Add new project" }, texts(organisation.Nodes[0].Nodes));
			Assert.Equal(new[] { "First Sub-project", "Add new sub-project" }, texts(organisation.Nodes[1].Nodes));
			Assert.Equal(new[] { "Add new sub-project" }, texts(organisation.Nodes[1].Nodes[0].Nodes));
			// A sub-project node has an image.
			Assert.NotEqual(-1, organisation.Nodes[1].Nodes[0].ImageIndex);
			Assert.Equal(new[] { "Requirements Model", "Use Case Model" }, texts(find<TreeView>(window, "packageTreeView").Nodes));

			// Never logged in, so the URL and password here can only come from the saved settings.
			Synchronise next = new Synchronise(repository);
			windows.Add(next);
			Assert.Equal(url, find<TextBox>(next, "serverURL").Text);
			Assert.Equal("demo", find<MaskedTextBox>(next, "password").Text);
			// Read through reflection; the saved password must not be the plain "demo" that the
			// field shows.
			object settings = typeof(Synchronise).Assembly.GetType("EAAlsarexAddin.Properties.Settings").GetProperty("Default").GetValue(null);
			Assert.NotEqual("demo", settings.GetType().GetProperty("password").GetValue(settings));
		}

		[Fact]
		public void WrongPasswordShowsTheErrorAndKeepsTheLoginFields() {
			Synchronise window = login("wrong");
			RichTextBox progress = find<RichTextBox>(window, "progressTextBox");
			progress.Select(progress.Text.IndexOf("ERROR: Wrong username or password"), 5);
			Assert.Equal(Color.Red.ToArgb(), progress.SelectionColor.ToArgb());
			// The login fields are still in place after the failure.
			Assert.Single(window.Controls.Find("serverURL", true));
		}

		[Fact]
		public void ExpandingAPackageLoadsItsChildren() {
			TreeNode model = find<TreeView>(login("demo"), "packageTreeView").Nodes[0];
			// Children are loaded on expand, one level at a time.
			model.Expand();
			Assert.Equal(new[] { "Functional" }, texts(model.Nodes));
			model.Nodes[0].Expand();
			Assert.Equal(new[] { "Größe" }, texts(model.Nodes[0].Nodes));
		}

		[Fact]
		public void AddNewProjectCreatesItUnderItsParent() {
			Synchronise window = login("demo");
			TreeNode program = find<TreeView>(window, "projectTreeView").Nodes[0].Nodes[0];
			// Set up first, because selecting the "Add new project" node opens the dialog.
			whenShown<AddProjectForm>(form => {
				find<TextBox>(form, "projectName").Text = "Third";
				find<Button>(form, "okButton").PerformClick();
			});
			// Nodes[1] is still the "Add new project" node here; the new project is inserted
			// before it.
			find<TreeView>(window, "projectTreeView").SelectedNode = program.Nodes[1];

			Assert.Equal(new[] { "Program Project", "Third", "Add new project" }, texts(program.Nodes));
			Assert.Equal(new[] { "Add new sub-project" }, texts(program.Nodes[1].Nodes));
			// A project node's Name holds its obj_id.
			Assert.Equal(program.Nodes[1].Name, child(window.alsarexAPI, 3, "PROJECT", "Third")["obj_id"]);
		}

		[Fact]
		public void AddNewSubProjectCreatesNothingOnCancel() {
			Synchronise window = login("demo");
			TreeView projects = find<TreeView>(window, "projectTreeView");
			TreeNode project = projects.Nodes[0].Nodes[1];
			// Cancel must leave the tree unchanged; the second attempt below must then add exactly
			// one node.
			whenShown<AddSubProjectForm>(form => find<Button>(form, "cancelButton").PerformClick());
			projects.SelectedNode = project.Nodes[1];
			Assert.Equal(new[] { "First Sub-project", "Add new sub-project" }, texts(project.Nodes));

			whenShown<AddSubProjectForm>(form => {
				find<TextBox>(form, "projectName").Text = "Second Sub-project";
				find<Button>(form, "okButton").PerformClick();
			});
			projects.SelectedNode = project.Nodes[1];
			Assert.Equal(new[] { "First Sub-project", "Second Sub-project", "Add new sub-project" }, texts(project.Nodes));
			// 5 is the obj_id the tests expect for "Organisation Project".
			Assert.Equal("SUBPROJECT", child(window.alsarexAPI, 5, "SUBPROJECT", "Second Sub-project")["type"]);
		}

		[Fact]
		public void AddProjectFormStaysOpenOnTheServersError() {
			Synchronise window = login("demo");
			// Built directly with a parent id no object has, so the server refuses the creation.
			AddProjectForm form = new AddProjectForm(window.alsarexAPI, "Gone", 99);
			windows.Add(form);
			form.Show();
			find<Button>(form, "okButton").PerformClick();
			Assert.Equal("ERROR: No object with parent_obj_id \"99\"", find<Label>(form, "errorLabel").Text);
			Assert.True(form.Visible);
			Assert.Equal(0, form.getNewObjectID());
		}

		/// <summary>
		/// Passing a window reuses it; otherwise a new one logs in. Both package roots are checked,
		/// "Organisation Project" is selected, and then the button is clicked.
		/// </summary>
		private Synchronise synchronise(Synchronise window = null) {
			window = window ?? login("demo");
			TreeView packages = find<TreeView>(window, "packageTreeView");
			packages.Nodes[0].Checked = true;
			packages.Nodes[1].Checked = true;
			TreeView projects = find<TreeView>(window, "projectTreeView");
			projects.SelectedNode = projects.Nodes[0].Nodes[1];
			find<Button>(window, "synchroniseButton").PerformClick();
			return window;
		}

		[Fact]
		public void SynchroniseCopiesThePackagesAndUpdatesThemOnTheSecondRun() {
			string progress = find<RichTextBox>(synchronise(), "progressTextBox").Text;
			// The requirement without an alias is reported, but the run goes on.
			Assert.Contains("ERROR: No alias set for requirement \"Unnumbered requirement\"", progress);
			Assert.Contains("New dependency added", progress);
			Assert.Contains("New scenario dependency added", progress);
			Assert.Contains("New requirement dependency added", progress);

			AlsarexAPI api = loggedInAPI();
			// Packages are copied as nested folders: 5, then "Requirements Model", then
			// "Functional".
			int functional = int.Parse(child(api, int.Parse(child(api, 5, "FOLDER", "Requirements Model")["obj_id"]), "FOLDER", "Functional")["obj_id"]);
			Dictionary<string,string> login = child(api, functional, "REQUIREMENT", "REQ-001");
			Assert.Equal("<b>Log in</b>\n\nThe user logs in with a username and a password.", login["description"]);
			Assert.Equal("0", login["priority"]);
			Assert.Equal("5", child(api, functional, "REQUIREMENT", "REQ-002")["priority"]);
			Assert.Equal("10", child(api, int.Parse(child(api, functional, "FOLDER", "Größe")["obj_id"]), "REQUIREMENT", "REQ-003")["priority"]);
			int useCases = int.Parse(child(api, int.Parse(child(api, 5, "FOLDER", "Use Case Model")["obj_id"]), "FOLDER", "Use Cases")["obj_id"]);
			foreach (string reference in new[] { "UC-001", "UC-001 Basic path", "UC-001 Nothing chosen", "UC-001-R1", "UC-001-E1" })
				Assert.Equal("REQUIREMENT", child(api, useCases, "REQUIREMENT", reference)["type"]);

			// The second run must update REQ-001 in place, keeping its obj_id and creating no
			// folder.
			repository.GetElementByID(1).Notes = "Changed.";
			progress = find<RichTextBox>(synchronise(), "progressTextBox").Text;
			Assert.Contains("Requirement \"REQ-001\" already exists. Updating...", progress);
			Assert.DoesNotContain("New folder created", progress);
			Assert.Equal(login["obj_id"], child(api, functional, "REQUIREMENT", "REQ-001")["obj_id"]);
			// The part before the blank line is kept, and the notes after it are replaced.
			Assert.Equal("<b>Log in</b>\n\nChanged.", child(api, functional, "REQUIREMENT", "REQ-001")["description"]);
		}

		[Fact]
		public void SynchroniseFillsAFolderThatRepeatsAReference() {
			AlsarexAPI api = loggedInAPI();
			int folder = 0;
			// Before login, creates a "Requirements Model" folder under 5 that holds two
			// requirements with the same reference, R-1.
			api.createObject(5, "FOLDER", new Dictionary<string,string> { { "name", "Requirements Model" } }, id => folder = id, null);
			for (int i = 0; i < 2; i++)
				api.createObject(folder, "REQUIREMENT", new Dictionary<string,string> { { "reference", "R-1" } }, id => { }, null);
			Synchronise window = login("demo");
			int alerts = 0;
			// Counts and closes every form that opens during the run; none should open.
			Timer watch = whenShown<Form>(box => { alerts++; box.Close(); }, window);
			synchronise(window);
			watch.Dispose();
			Assert.Equal(0, alerts);
			// "Functional" is created inside the existing folder, so that folder was reused.
			Assert.Equal("FOLDER", child(api, folder, "FOLDER", "Functional")["type"]);
		}

		[Fact]
		public void SynchroniseAsksForAPackageAndAProgramOrProject() {
			Synchronise window = login("demo");
			TreeView projects = find<TreeView>(window, "projectTreeView");
			Button synchroniseButton = find<Button>(window, "synchroniseButton");
			int messages = 0;
			whenShown<Form>(box => { messages++; box.Close(); }, window);
			// First click: no package is checked.
			projects.SelectedNode = projects.Nodes[0].Nodes[1];
			synchroniseButton.PerformClick();

			find<TreeView>(window, "packageTreeView").Nodes[0].Checked = true;
			whenShown<Form>(box => { messages++; box.Close(); }, window);
			// Second click: a package is checked, but the organisation node is selected.
			projects.SelectedNode = projects.Nodes[0];
			synchroniseButton.PerformClick();
			Assert.Equal(2, messages);
			// Neither refused click may start the synchronisation.
			Assert.DoesNotContain("Selected", find<RichTextBox>(window, "progressTextBox").Text);
		}

		[Fact]
		public void CancelAfterLoginClosesTheWindowAndLogsOut() {
			Synchronise window = login("demo");
			// Kept before the click, so it can be used to check the session after the window is
			// gone.
			AlsarexAPI api = window.alsarexAPI;
			find<Button>(window, "cancelButton").PerformClick();
			Assert.True(window.IsDisposed);
			string error = null;
			api.getObjectDetails(2, details => { }, message => error = message);
			Assert.Equal("Not logged in", error);
		}
	}
}
