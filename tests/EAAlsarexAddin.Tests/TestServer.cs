using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using ApiServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EAAlsarexAddin.Tests {
	// Seeded objects: 1 organisation, 2 user "demo"/"demo", 3 program, 4 its project,
	// 5 project under the organisation, 6 its sub-project.
	public abstract class WithServer : IDisposable {
		protected readonly Server server;
		protected readonly string url;

		protected WithServer() {
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint) probe.LocalEndpoint).Port + "/";
			probe.Stop();
			server = new Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml"));
			server.Start(url);
		}

		public virtual void Dispose() {
			server.Stop();
		}

		protected AlsarexAPI loggedInAPI() {
			AlsarexAPI api = new AlsarexAPI(url, "", "", "");
			string failure = null;
			api.login("demo", "demo", id => { }, message => failure = message);
			Assert.Null(failure);
			return api;
		}

		protected static T find<T>(Control parent, string name) where T : Control {
			return (T) parent.Controls.Find(name, true)[0];
		}

		// Runs action on the form of type T, other than owner, once a modal loop shows it. Disposing
		// the returned timer stops the watch.
		protected static Timer whenShown<T>(Action<T> action, Form owner = null) where T : Form {
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate {
				foreach (Form form in Application.OpenForms) {
					if (form is T && form.Visible && form != owner) {
						timer.Dispose();
						action((T) form);
						return;
					}
				}
			};
			timer.Start();
			return timer;
		}
	}
}
