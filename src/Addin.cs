namespace EAAlsarexAddin {
	/// <summary>
	/// The class the host loads. Its one menu item opens the Synchronise window for the open
	/// repository.
	/// </summary>
	public class Addin {
		public string EA_Connect(EA.Repository Repository) {
			return "";
		}

		public object EA_GetMenuItems(EA.Repository Repository, string Location, string MenuName) {
			return "Synchronise";
		}

		public void EA_MenuClick(EA.Repository Repository, string Location, string MenuName, string ItemName) {
			using (Synchronise synchronise = new Synchronise(Repository)) {
				synchronise.ShowDialog();
			}
		}
	}
}
