// Stand-in for the modelling host's object model (namespace EA). The host program is not rebuilt:
// these classes carry only the members the add-in reads, plus Repository.OpenFile, which fills
// them from a small XML model file:
//   <repository>
//     <package name notes>                      a model; packages nest
//       <element id type alias name notes priority stereotype status>
//         <scenario name notes/>                the element's Scenarios
//         <requirement id .../>                 its Requirements (attributes as for element)
//         <element id .../>                     its nested Elements
//       </element>
//     </package>
//     <connector client supplier type metatype stereotype direction/>   element ids
//   </repository>
// Every connector is added to the Connectors of both of its ends. Missing attributes read as "".
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace EA {
	public class Collection : ArrayList {
	}

	public class Repository {
		public Collection Models = new Collection();
		public bool BatchAppend;
		private Dictionary<int, Element> elements = new Dictionary<int, Element>();
		private int lastPackageID = 0;

		public void OpenFile(string path) {
			XmlDocument document = new XmlDocument();
			document.Load(path);
			foreach (XmlElement model in document.DocumentElement.SelectNodes("package"))
				Models.Add(readPackage(model));
			foreach (XmlElement node in document.DocumentElement.SelectNodes("//connector")) {
				Connector connector = new Connector();
				connector.ClientID = int.Parse(node.GetAttribute("client"));
				connector.SupplierID = int.Parse(node.GetAttribute("supplier"));
				connector.Type = node.GetAttribute("type");
				connector.MetaType = node.GetAttribute("metatype");
				connector.Stereotype = node.GetAttribute("stereotype");
				connector.Direction = node.GetAttribute("direction");
				elements[connector.ClientID].Connectors.Add(connector);
				elements[connector.SupplierID].Connectors.Add(connector);
			}
		}

		public Element GetElementByID(int ElementID) {
			return elements[ElementID];
		}

		private Package readPackage(XmlElement node) {
			Package package = new Package();
			package.PackageID = ++lastPackageID;
			package.Name = node.GetAttribute("name");
			package.Notes = node.GetAttribute("notes");
			foreach (XmlElement child in node.SelectNodes("package"))
				package.Packages.Add(readPackage(child));
			foreach (XmlElement child in node.SelectNodes("element"))
				package.Elements.Add(readElement(child));
			return package;
		}

		private Element readElement(XmlElement node) {
			Element element = new Element();
			element.Type = node.GetAttribute("type");
			element.Alias = node.GetAttribute("alias");
			element.Name = node.GetAttribute("name");
			element.Notes = node.GetAttribute("notes");
			element.Priority = node.GetAttribute("priority");
			element.Stereotype = node.GetAttribute("stereotype");
			element.Status = node.GetAttribute("status");
			foreach (XmlElement child in node.SelectNodes("scenario")) {
				Scenario scenario = new Scenario();
				scenario.Name = child.GetAttribute("name");
				scenario.Notes = child.GetAttribute("notes");
				element.Scenarios.Add(scenario);
			}
			foreach (XmlElement child in node.SelectNodes("requirement"))
				element.Requirements.Add(readElement(child));
			foreach (XmlElement child in node.SelectNodes("element"))
				element.Elements.Add(readElement(child));
			elements[int.Parse(node.GetAttribute("id"))] = element;
			return element;
		}
	}

	public class Package {
		public int PackageID;
		public string Name;
		public string Notes;
		public Collection Packages = new Collection();
		public Collection Elements = new Collection();
	}

	public class Element {
		public string Type;
		public string Alias;
		public string Name;
		public string Notes;
		public string Priority;
		public string Stereotype;
		public string Status;
		public Collection Scenarios = new Collection();
		public Collection Requirements = new Collection();
		public Collection Elements = new Collection();
		public Collection Connectors = new Collection();
	}

	public class Scenario {
		public string Name;
		public string Notes;
	}

	public class Connector {
		public int ClientID;
		public int SupplierID;
		public string Type;
		public string MetaType;
		public string Stereotype;
		public string Direction;
	}
}
