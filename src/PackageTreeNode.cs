using System.Windows.Forms;
using EA;

namespace EAAlsarexAddin {
	public class PackageTreeNode : TreeNode
	{
		public Package package;
		public PackageTreeNode(Package package) {
			this.package = package;
			
			// If this package hasn't been loaded yet (i.e. is null), create a
			// dummy node so that this tree branch will be expandable.  (When
			// expanded, the package list loader must call node.load() to replace
			// the dummy node with actual packages/models.)
			if (this.package != null) {
				// The ID is stored as text so the node can be found by key; package ID 42 gives
				// Name "42".
				Name = "" + package.PackageID;
				Text = package.Name;
				// Add dummy node for expandability in package selector:
				PackageTreeNode dummy = new PackageTreeNode(null);
				Nodes.Add(dummy);
			} else {
				Text = "Loading, please wait...";
				Tag = "dummy";
			}
		}
		
		/// <summary>
		/// Call only on a node built with a package; the dummy node has a null package and would
		/// throw here.
		/// </summary>
		public void load() {
			// Load child nodes from child packages:
			Nodes.Clear();
			foreach (Package child in package.Packages) {
				PackageTreeNode child_node = new PackageTreeNode(child);
				Nodes.Add(child_node);
			}
		}
	}
}
