/*
 * Drives AlsarexAPI against the server WithServer provides and checks each call through its
 * callbacks. The callbacks only record their argument, so every assertion right after a call
 * relies on the callback having run before the API method returns. fail is the shared error
 * callback; where failure is expected, the success callback writes "unexpected success" so that a
 * wrong outcome shows up in the error assertion.
 */
using System.Collections.Generic;
using System.Drawing;
using Xunit;

namespace EAAlsarexAddin.Tests {
	public class AlsarexAPITests : WithServer {
		/// <summary>
		/// Last message given to fail; stays null when no call failed.
		/// </summary>
		private string error;

		private void fail(string message) {
			error = message;
		}

		/// <summary>
		/// Returns null when the request fails, since only the success callback sets result.
		/// </summary>
		private Dictionary<string,string> details(AlsarexAPI api, int obj_id) {
			Dictionary<string,string> result = null;
			api.getObjectDetails(obj_id, d => result = d, fail);
			return result;
		}

		[Fact]
		public void LoginSessionCarriesToLaterRequestsUntilLogout() {
			AlsarexAPI api = new AlsarexAPI(url, "", "", "");
			int user = 0;
			api.login("demo", "demo", id => user = id, fail);
			// The assertions expect the seeded demo user to have id 2 and parent "1".
			Assert.Equal(2, user);
			Assert.Equal("1", details(api, user)["parent"]);

			bool loggedOut = false;
			api.logout(() => loggedOut = true, fail);
			Assert.True(loggedOut);
			// After logout the session is gone, so the same request now fails.
			Assert.Null(details(api, user));
			Assert.Equal("Not logged in", error);
		}

		[Fact]
		public void WrongPasswordReachesErrorCallback() {
			AlsarexAPI api = new AlsarexAPI(url, "", "", "");
			api.login("demo", "wrong", id => error = "unexpected success", fail);
			Assert.Equal("Wrong username or password", error);
		}

		[Fact]
		public void GetObjectDetailsReturnsAttributes() {
			Dictionary<string,string> organisation = details(loggedInAPI(), 1);
			Assert.Equal("Example Organisation", organisation["name"]);
			Assert.Equal("images/icon_organisation.png", organisation["icon_url"]);
		}

		[Fact]
		public void UpdateNeedsTheLock() {
			AlsarexAPI api = loggedInAPI();
			Dictionary<string,string> attributes = new Dictionary<string,string> { { "description", "new text" } };
			// Without the lock the update must be refused, and the message names the object.
			api.updateObjectDetails(5, attributes, d => error = "unexpected success", fail);
			Assert.Equal("Object 5 must be locked before it is updated", error);

			bool locked = false, unlocked = false;
			Dictionary<string,string> updated = null;
			api.lockObject(5, () => locked = true, fail);
			api.updateObjectDetails(5, attributes, d => updated = d, fail);
			api.unlockObject(5, () => unlocked = true, fail);
			Assert.True(locked && unlocked);
			Assert.Equal("new text", updated["description"]);
			Assert.Equal("5", updated["obj_id"]);
		}

		[Fact]
		public void SpecialAndNonAsciiValuesComeBackUnchanged() {
			AlsarexAPI api = loggedInAPI();
			// Mixes markup, the CDATA end marker "]]>", a newline, an ampersand, quotes and
			// non-ASCII letters, so that both value encodings are checked in both directions.
			string text = "<b>Größe</b> a]]>b\nline two & \"quoted\"";
			Dictionary<string,string> updated = null;
			api.lockAndUpdateObjectDetails(4, new Dictionary<string,string> { { "description", text }, { "name", "Größe" } }, d => updated = d, fail);
			Assert.Equal(text, updated["description"]);
			Assert.Equal("Größe", details(api, 4)["name"]);
			Assert.Equal(text, details(api, 4)["description"]);
			Assert.Null(error);
		}

		[Fact]
		public void CreateObjectAddsAChildThatCallLists() {
			AlsarexAPI api = loggedInAPI();
			int created = 0;
			api.createObject(3, "PROJECT", new Dictionary<string,string> { { "name", "Second" } }, id => created = id, fail);
			// Assumes the seed already uses ids 1 to 6.
			Assert.True(created > 6);

			object result = null;
			api.call(3, "listChildrenOfType", new Dictionary<string,string> { { "0", "PROJECT" } }, true, r => result = r, fail);
			Dictionary<string,object> children = (Dictionary<string,object>) result;
			// Compares the keys in order, so the existing child 4 must come before the new one.
			Assert.Equal(new[] { "4", "" + created }, children.Keys);
			Assert.Equal("Second", ((Dictionary<string,string>) children["" + created])["name"]);
		}

		[Fact]
		public void AddDependencyNeedsTwoIds() {
			AlsarexAPI api = loggedInAPI();
			int dependency = 0;
			api.addDependency(4, 5, id => dependency = id, fail);
			Assert.True(dependency > 6);

			api.addDependency(0, 5, id => error = "unexpected success", fail);
			// The server never words its errors this way, so this checks that the API itself
			// refuses a zero id.
			Assert.Equal("Cannot add dependency with determinant_id = 0 and dependant_id = 5", error);
		}

		[Fact]
		public void GetImageLoadsTheIcon() {
			Image icon = loggedInAPI().getImage("images/icon_project.png");
			// The path is relative to the server URL.
			Assert.Equal(new Size(16, 16), icon.Size);
		}
	}
}
