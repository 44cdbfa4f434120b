namespace EAAlsarexAddin {
	/// <summary>
	/// The AddProjectForm dialog for a SUBPROJECT under a project or sub-project.
	/// </summary>
	public class AddSubProjectForm : AddProjectForm {
		public AddSubProjectForm(AlsarexAPI alsarexAPI, string parentName, int parentObjId)
			: base(alsarexAPI, parentName, parentObjId, "SUBPROJECT", "sub-project") {
		}

		public string getSubProjectName() {
			return getProjectName();
		}
	}
}
