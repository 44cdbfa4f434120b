// Stand-in for the web server behind AlsarexAPI: answers the XML API at prefix + "api.php" and
// serves blank placeholder PNG icons under images/. Objects are kept in memory, seeded from
// seed.xml beside the program. HttpListener binds to the prefix given on the command line
// (default http://127.0.0.1:8765/), which is meant to be on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace ApiServer {
	public class Server {
		private class AlsarexObject {
			public int Id;
			public string Type;
			public int Parent;
			public Dictionary<string,string> Attributes = new Dictionary<string,string>();
			public string LockedBy;
		}

		private class ApiException : Exception {
			public ApiException(string message) : base(message) {
			}
		}

		private Dictionary<int,AlsarexObject> objects = new Dictionary<int,AlsarexObject>();
		private Dictionary<int,string> passwords = new Dictionary<int,string>();
		// session id -> user obj_id
		private Dictionary<string,int> sessions = new Dictionary<string,int>();
		// "determinant dependant" -> obj_id of the dependency
		private Dictionary<string,int> dependencies = new Dictionary<string,int>();
		private int lastId = 0;
		private HttpListener listener = new HttpListener();

		public static void Main(string[] args) {
			string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
			Server server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml"));
			server.Start(prefix);
			Console.WriteLine("Serving " + prefix + "api.php");
			Thread.Sleep(Timeout.Infinite);
		}

		public Server(string seedPath) {
			XmlDocument seed = new XmlDocument();
			seed.Load(seedPath);
			foreach (XmlElement node in seed.DocumentElement.SelectNodes("object"))
				readSeed(node, 0);
		}

		private void readSeed(XmlElement node, int parent) {
			AlsarexObject obj = create(parent, node.GetAttribute("type"));
			foreach (XmlAttribute attribute in node.Attributes) {
				if (attribute.Name == "password")
					passwords[obj.Id] = attribute.Value;
				else if (attribute.Name != "type")
					obj.Attributes[attribute.Name] = attribute.Value;
			}
			foreach (XmlElement child in node.SelectNodes("object"))
				readSeed(child, obj.Id);
		}

		private AlsarexObject create(int parent, string type) {
			AlsarexObject obj = new AlsarexObject();
			obj.Id = ++lastId;
			obj.Type = type;
			obj.Parent = parent;
			objects[obj.Id] = obj;
			return obj;
		}

		public void Start(string prefix) {
			listener.Prefixes.Add(prefix);
			listener.Start();
			Thread thread = new Thread(serve);
			thread.IsBackground = true;
			thread.Start();
		}

		public void Stop() {
			listener.Close();
		}

		private void serve() {
			while (true) {
				HttpListenerContext context;
				try {
					context = listener.GetContext();
				} catch (Exception) {
					return; // the listener was closed
				}
				try {
					answer(context);
				} catch (Exception e) {
					Console.Error.WriteLine(e);
					context.Response.StatusCode = 400;
				}
				context.Response.Close();
			}
		}

		private void answer(HttpListenerContext context) {
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			string path = request.Url.AbsolutePath;
			MemoryStream body = new MemoryStream();
			if (request.HttpMethod == "POST" && path.EndsWith("/api.php")) {
				XmlDocument document = new XmlDocument();
				using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
					document.LoadXml(reader.ReadToEnd());
				Cookie cookie = request.Cookies["session"];
				string session = cookie != null && sessions.ContainsKey(cookie.Value) ? cookie.Value : null;
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.Encoding = new UTF8Encoding(false);
				settings.NewLineHandling = NewLineHandling.Entitize;
				using (XmlWriter writer = XmlWriter.Create(body, settings)) {
					writer.WriteStartElement("responses");
					foreach (XmlElement command in document.DocumentElement.SelectNodes("*")) {
						writer.WriteStartElement("response");
						try {
							session = handle(command, session, response, writer);
						} catch (ApiException e) {
							writer.WriteStartElement("error");
							writer.WriteAttributeString("message", e.Message);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				response.ContentType = "text/xml; charset=utf-8";
			} else if (request.HttpMethod == "GET" && path.Contains("/images/") && path.EndsWith(".png")) {
				using (Bitmap icon = new Bitmap(16, 16))
					icon.Save(body, ImageFormat.Png);
				response.ContentType = "image/png";
			} else {
				response.StatusCode = 404;
			}
			response.ContentLength64 = body.Length;
			body.WriteTo(response.OutputStream);
		}

		/// <summary>
		/// Answers one command of a request. Every check throws before anything is written, so a
		/// refused command leaves only its &lt;error&gt;. Returns the session for the commands after it.
		/// </summary>
		private string handle(XmlElement command, string session, HttpListenerResponse response, XmlWriter writer) {
			if (command.Name == "login") {
				foreach (AlsarexObject user in objects.Values) {
					string username, password;
					if (user.Type == "USER" && user.Attributes.TryGetValue("username", out username) && username == command.GetAttribute("username")
					    && passwords.TryGetValue(user.Id, out password) && password == command.GetAttribute("password")) {
						session = Guid.NewGuid().ToString("N");
						sessions[session] = user.Id;
						response.AppendHeader("Set-Cookie", "session=" + session + "; path=/");
						writer.WriteStartElement("login_success");
						writer.WriteAttributeString("user_obj_id", "" + user.Id);
						writer.WriteEndElement();
						return session;
					}
				}
				throw new ApiException("Wrong username or password");
			}
			if (session == null)
				throw new ApiException("Not logged in");

			AlsarexObject obj;
			switch (command.Name) {
			case "logout":
				foreach (AlsarexObject locked in objects.Values)
					if (locked.LockedBy == session)
						locked.LockedBy = null;
				sessions.Remove(session);
				writer.WriteElementString("logout_success", "");
				return null;
			case "get_object_details":
				writeObject(writer, "object_details", find(command, "obj_id"));
				break;
			case "lock_object":
			case "unlock_object":
				obj = find(command, "obj_id");
				if (obj.LockedBy != null && obj.LockedBy != session)
					throw new ApiException("Object " + obj.Id + " is locked by another user");
				obj.LockedBy = command.Name == "lock_object" ? session : null;
				writer.WriteStartElement(command.Name == "lock_object" ? "object_locked" : "object_unlocked");
				writer.WriteAttributeString("obj_id", "" + obj.Id);
				writer.WriteEndElement();
				break;
			case "update_object_details":
				obj = find(command, "obj_id");
				if (obj.LockedBy != session)
					throw new ApiException("Object " + obj.Id + " must be locked before it is updated");
				writer.WriteStartElement("object_updated");
				writer.WriteAttributeString("obj_id", "" + obj.Id);
				foreach (XmlElement attribute in command.SelectNodes("attribute")) {
					string name = attribute.GetAttribute("name");
					if (name == "obj_id" || name == "type" || name == "parent") {
						writer.WriteStartElement("attribute");
						writer.WriteAttributeString("name", name);
						writer.WriteAttributeString("error", name + " can't be set");
						writer.WriteEndElement();
					} else {
						obj.Attributes[name] = valueOf(attribute);
					}
				}
				foreach (KeyValuePair<string,string> attribute in obj.Attributes) {
					writer.WriteStartElement("attribute");
					writer.WriteAttributeString("name", attribute.Key);
					writer.WriteAttributeString("value", attribute.Value);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				break;
			case "create_object":
				obj = create(find(command, "parent_obj_id").Id, command.GetAttribute("type"));
				foreach (XmlElement attribute in command.SelectNodes("attribute")) {
					string name = attribute.GetAttribute("name");
					if (name != "obj_id" && name != "type" && name != "parent")
						obj.Attributes[name] = valueOf(attribute);
				}
				writer.WriteStartElement("object_created");
				writer.WriteAttributeString("obj_id", "" + obj.Id);
				writer.WriteEndElement();
				break;
			case "add_dependency":
				string key = find(command, "determinant").Id + " " + find(command, "dependant").Id;
				if (!dependencies.ContainsKey(key))
					dependencies[key] = ++lastId;
				writer.WriteStartElement("dependency");
				writer.WriteAttributeString("obj_id", "" + dependencies[key]);
				writer.WriteEndElement();
				break;
			case "call":
				obj = find(command, "obj_id");
				if (command.GetAttribute("method") != "listChildrenOfType")
					throw new ApiException("Unknown method " + command.GetAttribute("method"));
				string type = "";
				foreach (XmlElement parameter in command.SelectNodes("parameter"))
					if (parameter.GetAttribute("name") == "0")
						type = valueOf(parameter);
				writer.WriteStartElement("array");
				foreach (AlsarexObject child in objects.Values) {
					if (child.Parent == obj.Id && child.Type == type) {
						writer.WriteStartElement("entry");
						writer.WriteAttributeString("key", "" + child.Id);
						writeObject(writer, "object", child);
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
				break;
			default:
				throw new ApiException("Unknown command " + command.Name);
			}
			return session;
		}

		private AlsarexObject find(XmlElement command, string attribute) {
			int id;
			AlsarexObject obj;
			if (int.TryParse(command.GetAttribute(attribute), out id) && objects.TryGetValue(id, out obj))
				return obj;
			throw new ApiException("No object with " + attribute + " \"" + command.GetAttribute(attribute) + "\"");
		}

		// A value is sent either in a value attribute or as the element's text (CDATA).
		private static string valueOf(XmlElement attribute) {
			return attribute.HasAttribute("value") ? attribute.GetAttribute("value") : attribute.InnerText;
		}

		private static void writeObject(XmlWriter writer, string elementName, AlsarexObject obj) {
			writer.WriteStartElement(elementName);
			writer.WriteAttributeString("obj_id", "" + obj.Id);
			writer.WriteAttributeString("type", obj.Type);
			writer.WriteAttributeString("parent", "" + obj.Parent);
			writer.WriteAttributeString("icon_url", "images/icon_" + obj.Type.ToLower() + ".png");
			foreach (KeyValuePair<string,string> attribute in obj.Attributes) {
				writer.WriteStartElement("attribute");
				writer.WriteAttributeString("name", attribute.Key);
				writer.WriteString(attribute.Value);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}
	}
}
