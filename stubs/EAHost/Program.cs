// Example host, a stand-in for the modelling host program: opens the model file named on the
// command line (default: sample.xml beside it), loads the add-in class as the host does and clicks
// its menu item, which opens the Synchronise window. It ends when the window closes.
using System;
using System.IO;
using System.Windows.Forms;
using EAAlsarexAddin;

static class Program {
	[STAThread]
	static void Main(string[] args) {
		Application.EnableVisualStyles();
		EA.Repository repository = new EA.Repository();
		repository.OpenFile(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.xml"));
		Addin addin = new Addin();
		addin.EA_Connect(repository);
		string item = (string) addin.EA_GetMenuItems(repository, "MainMenu", "");
		addin.EA_MenuClick(repository, "MainMenu", "", item);
	}
}
