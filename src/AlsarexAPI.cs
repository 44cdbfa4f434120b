/*
 * Wraps an XML-over-HTTP API. Each public operation builds an XML command, escapes its names and
 * values, and passes it to sendRequest. sendRequest POSTs the command to api.php under the server
 * URL inside a numbered request envelope, then walks the <responses><response> reply. sendRequest
 * blocks until the reply arrives. It calls the success handler once per non-error child element
 * and the error callback once per <error> element, all before it returns. The wrappers check the
 * reply element's name and turn it into ints, dictionaries or converted call results. When the
 * caller gives no callback, they show a modal message box instead. All requests and getImage share
 * one cookie container, so session cookies set by one reply go out with later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Drawing;

namespace EAAlsarexAddin { 
	public class AlsarexAPI {
		/// <summary>
		/// After construction this always ends with "/", so request paths such as "api.php" or an
		/// image location are appended directly.
		/// </summary>
		private string serverURL;
		private string proxyServer;
		/// <summary>
		/// The credential is attached only when this username is non-empty, and the password is
		/// then sent even if it is empty.
		/// </summary>
		private string proxyUsername;
		private string proxyPassword;
		/// <summary>
		/// Stamped into the id attribute of each request envelope and incremented per sendRequest
		/// call; replies are never matched against it.
		/// </summary>
		private int requestID;
		/// <summary>
		/// Shared by every sendRequest and getImage call, so cookies the server sets (for example
		/// on login) are sent back on all later calls from this instance.
		/// </summary>
		CookieContainer cookieJar;
		
		public AlsarexAPI(string serverURL, string proxyServer, string proxyUsername, string proxyPassword) {
			this.serverURL = serverURL;
			// Example: a base ending in "/app" becomes "/app/", while one already ending in "/" is
			// left as it is.
			if (!this.serverURL.EndsWith("/"))
				this.serverURL += "/";
			this.proxyServer = proxyServer;
			this.proxyUsername = proxyUsername;
			this.proxyPassword = proxyPassword;
			this.requestID = 1;
			this.cookieJar = new CookieContainer();
		}

		/// <summary>
		/// Receives the message text of a server &lt;error&gt; element, or a text describing an
		/// unexpected reply.
		/// </summary>
		public delegate void AlsarexAPIErrorCallback(string errorMessage);
		/// <summary>
		/// Called with each non-error child element of a &lt;response&gt;; every wrapper below
		/// passes its own handler here and calls its typed callback from that handler.
		/// </summary>
		public delegate void AlsarexAPICallback(XmlNode xml);
		
		public delegate void AlsarexAPILoginCallback(int user_obj_id);
		public delegate void AlsarexAPILogoutCallback();
		public delegate void AlsarexAPIGetObjectDetailsCallback(Dictionary<string,string> object_details);
		public delegate void AlsarexAPILockObjectCallback();
		public delegate void AlsarexAPIUnlockObjectCallback();
		public delegate void AlsarexAPIDependencyAddedCallback(int new_obj_id);
		public delegate void AlsarexAPIUpdateObjectDetailsCallback(Dictionary<string,string> object_details);
		public delegate void AlsarexAPICreateObjectCallback(int new_obj_id);
		public delegate void AlsarexAPICallCallback(object result);
		
		/// <summary>
		/// Accepts a server certificate only when the platform's chain and host-name checks report
		/// no policy errors.
		/// </summary>
		private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
		{
			// If the certificate is a valid, signed certificate, return true.
			return policyErrors == SslPolicyErrors.None;
		}
		
		/// <summary>
		/// Blocks until the server replies, and every callback runs on the calling thread before
		/// this returns. Any exception raised in the try, including one thrown by a callback or by
		/// XML parsing, ends in an alert and is not passed to errorCallback.
		/// </summary>
		public void sendRequest(string requestText, AlsarexAPICallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			// Example: with requestID at 1, "<logout/>" is sent as <request
			// id="1"><logout/></request>, and the next call uses 2.
			string request = "<request id=\"" + (requestID++) + "\">" + requestText + "</request>";
			
			// Create POST data and convert it to a byte array:
			UTF8Encoding code = new UTF8Encoding();
			// UTF-8 carries every character, so non-ASCII text reaches the server unchanged.
			byte[] postData = code.GetBytes(request);
			
			// Create HTTP request:
			HttpWebRequest http_request = WebRequest.Create(this.serverURL + "api.php") as HttpWebRequest;
			// Reusing the instance's container is what carries session cookies from one call to
			// the next.
			http_request.CookieContainer = this.cookieJar;
			// ServerCertificateValidationCallback is a static, process-wide hook on
			// ServicePointManager, so this handler takes part in every HTTPS connection the
			// process makes.
			ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
			
			try {
				// Set up the proxy information for the HTTP request:
				if (this.proxyServer.Length > 0) {
					if (!this.proxyServer.StartsWith("http://"))
						this.proxyServer = "http://" + proxyServer;
					WebProxy proxy = new WebProxy();
					proxy.Address = new Uri(this.proxyServer);
					if (this.proxyUsername.Length > 0)
						proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);
					http_request.Proxy = proxy;
				}
				
				// Set the HTTP method and what we want to send to the server:
				http_request.Method = "POST";
				// ContentLength must be set before GetRequestStream. It counts bytes, which for
				// UTF-8 can exceed the character count.
				http_request.ContentLength = postData.Length;
				// The body must be fully written and the stream closed before GetResponse, which
				// sends the request and waits for the reply.
				Stream requestStream = http_request.GetRequestStream();
				requestStream.Write(postData, 0, postData.Length);
				requestStream.Close();
	
				// Check the response:
				HttpWebResponse response = http_request.GetResponse() as HttpWebResponse;
				// Disposing the response on leaving this block closes it even when a callback
				// throws.
				using (response) {
				// Error statuses make GetResponse throw a WebException, which the catch below
				// handles rather than the else branch here.
				if (response.StatusCode == HttpStatusCode.OK) {
					// Parse response XML:
					StreamReader reader = new StreamReader(response.GetResponseStream());
					string response_text = reader.ReadToEnd();
					// Closing the body frees the connection for the requests that the callbacks
					// below send while this response is still open.
					reader.Close();
					// The wrappers always pass a non-null handler, so this only matters for direct
					// callers: with no success callback the body is read but neither parsed nor
					// checked for <error> elements.
					if (successCallback != null) {
						XmlDocument response_document = new XmlDocument();
						// LoadXml throws on a malformed body, which ends in the catch as an alert.
						response_document.LoadXml(response_text);
						XmlNode response_xml = response_document.DocumentElement;
						// Each child of a <response> is one reply, so a request carrying several
						// commands yields several callbacks in document order.
						if (response_xml.Name == "responses") {
							// Check responses:
							for (XmlNode response_node = response_xml.FirstChild; response_node != null; response_node = response_node.NextSibling) {
								if (response_node.Name == "response") {
									for (XmlNode request_node = response_node.FirstChild; request_node != null; request_node = request_node.NextSibling) {
										// The message attribute must be present, because its Value
										// is read directly.
										if (request_node.Name == "error") {
											if (errorCallback != null)
												errorCallback(request_node.Attributes.GetNamedItem("message").Value);
											else
												alert("ERROR: " + request_node.Attributes.GetNamedItem("message").Value);
										} else if (request_node.Name == "#text") {
											alert("Found #text node");
										} else {
											if (successCallback != null)
												successCallback(request_node);
										}
									}
								} else {
									// The stray element is reported, and the loop goes on with its
									// next sibling.
									alert("ERROR: expected <response> element but got \"" + response_node.Name + "\"");
								}
							}
						} else {
							alert("ERROR: expected <responses> but got \"" + response_xml.Name + "\"");
						}
					}
				} else {
					if (errorCallback != null)
						errorCallback("ERROR: Unexpected HTTP response status = " + response.StatusCode);
					else
						alert("ERROR: Unexpected HTTP response status = " + response.StatusCode);
				}
				}
			} catch (Exception e) {
				// Covers network failures, error statuses, malformed XML and exceptions from the
				// callbacks; errorCallback is never called from here.
				alert("ERROR: " + e.Message);
			}
		}
		
		/// <summary>
		/// Fetches a path relative to the server URL with the same cookies. Unlike sendRequest it
		/// has no try, so network failures and error-status WebExceptions reach the caller.
		/// </summary>
		public Image getImage(string location) {
			Image img = null;
			HttpWebRequest http_request = WebRequest.Create(this.serverURL + location) as HttpWebRequest;
			http_request.CookieContainer = this.cookieJar;
			ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
			using (HttpWebResponse response = http_request.GetResponse() as HttpWebResponse) {
				// Check the response:
				if (response.StatusCode == HttpStatusCode.OK) {
					// The image reads its stream for as long as it lives, so it gets a copy that stays
					// open after the response is closed.
					MemoryStream imageData = new MemoryStream();
					response.GetResponseStream().CopyTo(imageData);
					img = Image.FromStream(imageData);
				} else {
					alert("ERROR: Unexpected HTTP response status = " + response.StatusCode);
				}
			}
			// Null when the status was not OK; the alert has already been shown.
			return img;
		}
		
		/*
		 * Encode any characters that have a special meaning in XML:
		 */
		protected string xmlEncode(string value) {
			// & must go first; otherwise the & in "&lt;" would be encoded again, giving
			// "&amp;lt;".
			value = value.Replace("&", "&amp;");
			value = value.Replace("<", "&lt;");
			value = value.Replace(">", "&gt;");
			value = value.Replace("\"","&quot;");
			// Example: a<b & "c" becomes a&lt;b &amp; &quot;c&quot;. Apostrophes are left as they
			// are, which is enough because every attribute built in this class is delimited by
			// double quotes.
			return value;
		}
		
		/*
		 * Split any "]]>" sequence so that the text stays inside its CDATA section:
		 */
		private string cdataEncode(string value) {
			// Example: "x]]>y" becomes "x]]]]><![CDATA[>y". Wrapped in a CDATA section, it parses
			// as two sections, "x]]" and ">y", which join back to the original text.
			return value.Replace("]]>", "]]]]><![CDATA[>");
		}
		
		public void login(string username, string password, AlsarexAPILoginCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			// Both values go into double-quoted attributes, so a password containing a quote would
			// otherwise end its attribute early.
			username = xmlEncode(username);
			password = xmlEncode(password);
			string requestText = "<login username=\"" + username + "\" password=\"" + password + "\"/>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
			            	if (response.Name == "login_success") {
			            		// Int32.Parse throws on a non-numeric id, and that exception ends
			            		// as an alert in sendRequest rather than reaching errorCallback.
			            		string obj_id = response.Attributes.GetNamedItem("user_obj_id").Value;
								if (successCallback != null)
									successCallback(Int32.Parse(obj_id));
								else
									alert("Logged in successfully: user_obj_id=" + obj_id);
			            	} else {
			            		// Any other reply element counts as an error: it goes to
			            		// errorCallback, or to an alert when none was given. The same
			            		// pattern recurs in each wrapper below.
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}
		
		public void logout(AlsarexAPILogoutCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			string requestText = "<logout/>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
			            	if (response.Name == "logout_success") {
								if (successCallback != null)
									successCallback();
								else
									alert("Logged out successfully");
			            	} else {
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}
		
		public void getObjectDetails(int obj_id, AlsarexAPIGetObjectDetailsCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			string requestText = "<get_object_details obj_id=\"" + obj_id + "\"/>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
			            	if (response.Name == "object_details") {
								if (successCallback != null) {
									Dictionary<string,string> object_details = new Dictionary<string,string>();
									for (int i=0; i<response.Attributes.Count; i++) {
										XmlNode attribute = response.Attributes.Item(i);
										// Every XML attribute of the reply element becomes an
										// entry.
										object_details[attribute.Name] = attribute.Value;
									}
									for (XmlNode node = response.FirstChild; node != null; node = node.NextSibling) {
										if (node.Name == "attribute") {
											// Child <attribute> elements are read after the XML
											// attributes, so one whose name matches an XML
											// attribute replaces it. Example: obj_id="7" plus
											// <attribute name="title">Spec</attribute> gives
											// {obj_id: 7, title: Spec}.
											object_details[node.Attributes.GetNamedItem("name").Value] = node.InnerText;
										}
									}
									successCallback(object_details);
								} else {
									// With no callback the details are not built at all; only the
									// alert appears.
									alert("Object details returned for obj_id=" + obj_id);
								}
			            	} else {
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}
		
		public void lockObject(int obj_id, AlsarexAPILockObjectCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			string requestText = "<lock_object obj_id=\"" + obj_id + "\"/>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
			            	if (response.Name == "object_locked") {
								if (successCallback != null)
									successCallback();
								else
									alert("Object[" + obj_id + "] locked successfully");
			            	} else {
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}
		
		public void unlockObject(int obj_id, AlsarexAPIUnlockObjectCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			string requestText = "<unlock_object obj_id=\"" + obj_id + "\"/>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
			            	if (response.Name == "object_unlocked") {
								if (successCallback != null)
									successCallback();
								else
									alert("Object[" + obj_id + "] unlocked successfully");
			            	} else {
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}
		
		/// <summary>
		/// Values with a newline, &lt;, &gt;, " or &amp; go in a CDATA child. All other values are
		/// sent inline in a value attribute, where none of these characters can appear; their tabs and
		/// carriage returns go as character references, which the attribute keeps. Names are
		/// always escaped. attributes must not be null, and neither may any of its values.
		/// </summary>
		public void updateObjectDetails(int obj_id, Dictionary<string,string> attributes, 
		                                AlsarexAPIUpdateObjectDetailsCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			string requestText = "<update_object_details obj_id=\"" + obj_id + "\">";
			foreach (KeyValuePair<string,string> entry in attributes) {
				string name = this.xmlEncode(entry.Key);
				string value = entry.Value;
				if (value.IndexOf("\n")  != -1 ||
				    value.IndexOf("<")   != -1 || 
				    value.IndexOf(">")   != -1 || 
				    value.IndexOf("\"")  != -1 ||
				    value.IndexOf("&")   != -1 
				   ) {
					requestText += "<attribute name=\"" + name + "\"><![CDATA[" + this.cdataEncode(value) + "]]></attribute>";
				} else {
					// An XML parser turns literal tabs and carriage returns in attribute values
					// into spaces, while the &#9; and &#13; references come through that
					// normalization unchanged.
					requestText += "<attribute name=\"" + name + "\" value=\"" + value.Replace("\t", "&#9;").Replace("\r", "&#13;") + "\"/>";
				}
			}
			requestText += "</update_object_details>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
			            	if (response.Name == "object_updated") {
								if (successCallback != null) {
									Dictionary<string,string> object_details = new Dictionary<string,string>();
									// The reply must carry obj_id, because its Value is read
									// directly; the loop below then writes the same value again.
									object_details["obj_id"] = response.Attributes.GetNamedItem("obj_id").Value;
									for (int i=0; i<response.Attributes.Count; i++) {
										XmlNode attribute = response.Attributes.Item(i);
										object_details[attribute.Name] = attribute.Value;
									}
									for (XmlNode attribute_node = response.FirstChild; attribute_node != null; attribute_node = attribute_node.NextSibling) {
										if (attribute_node.Name == "attribute") {
											XmlNode name_node = attribute_node.Attributes.GetNamedItem("name");
											XmlNode error_node = attribute_node.Attributes.GetNamedItem("error");
											// An attribute the server rejected is alerted and left
											// out of the result, and the callback still runs with
											// the remaining values.
											if (error_node != null) {
												alert ("ATTRIBUTE[" + (name_node != null ? name_node.Value : null) + "] ERROR: " + error_node.Value);
											} else {
												string value;
												XmlNode value_node = attribute_node.Attributes.GetNamedItem("value");
												// A value attribute wins; otherwise the element's
												// text is used, which covers replies that put
												// multi-line values in CDATA.
												if (value_node == null)
													value = attribute_node.InnerText;
												else
													value = value_node.Value;
												object_details[name_node.Value] = value;
											}
										} else if (attribute_node.Name != "#text") {
											alert("ERROR: unexpected node " + attribute_node.Name + " received in response array!");
										}
									}
									successCallback(object_details);
								} else {
									alert("Object[" + obj_id + "] updated");
								}
			            	} else {
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}

		/// <summary>
		/// Sends lock, update and unlock as three commands in one request envelope. Their replies
		/// therefore arrive as sibling children, and the handler below runs once for each.
		/// </summary>
		public void lockAndUpdateObjectDetails(int obj_id, Dictionary<string,string> attributes, 
		                                AlsarexAPIUpdateObjectDetailsCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			string requestText = "<lock_object obj_id=\"" + obj_id + "\"/>";
			requestText += "<update_object_details obj_id=\"" + obj_id + "\">";
			foreach (KeyValuePair<string,string> entry in attributes) {
				string name = this.xmlEncode(entry.Key);
				string value = entry.Value;
				if (value.IndexOf("\n")  != -1 ||
				    value.IndexOf("<")   != -1 || 
				    value.IndexOf(">")   != -1 || 
				    value.IndexOf("\"")  != -1 ||
				    value.IndexOf("&")   != -1 
				   ) {
					requestText += "<attribute name=\"" + name + "\"><![CDATA[" + this.cdataEncode(value) + "]]></attribute>";
				} else {
					requestText += "<attribute name=\"" + name + "\" value=\"" + value.Replace("\t", "&#9;").Replace("\r", "&#13;") + "\"/>";
				}
			}
			requestText += "</update_object_details>";
			requestText += "<unlock_object obj_id=\"" + obj_id + "\"/>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
							// Only the update reply builds a result. The lock and unlock
							// confirmations are dropped, while an <error> for any of the three
							// commands still goes to errorCallback in sendRequest, so that
							// callback can run more than once for this one request.
							if (response.Name == "object_locked") {
								// ignore these responses
							} else if (response.Name == "object_unlocked") {
								// ignore these responses
							} else if (response.Name == "object_updated") {
								if (successCallback != null) {
									Dictionary<string,string> object_details = new Dictionary<string,string>();
									object_details["obj_id"] = response.Attributes.GetNamedItem("obj_id").Value;
									for (int i=0; i<response.Attributes.Count; i++) {
										XmlNode attribute = response.Attributes.Item(i);
										object_details[attribute.Name] = attribute.Value;
									}
									for (XmlNode attribute_node = response.FirstChild; attribute_node != null; attribute_node = attribute_node.NextSibling) {
										if (attribute_node.Name == "attribute") {
											XmlNode name_node = attribute_node.Attributes.GetNamedItem("name");
											XmlNode error_node = attribute_node.Attributes.GetNamedItem("error");
											if (error_node != null) {
												alert ("ATTRIBUTE[" + (name_node != null ? name_node.Value : null) + "] ERROR: " + error_node.Value);
											} else {
												string value;
												XmlNode value_node = attribute_node.Attributes.GetNamedItem("value");
												if (value_node == null)
													value = attribute_node.InnerText;
												else
													value = value_node.Value;
												object_details[name_node.Value] = value;
											}
										} else if (attribute_node.Name != "#text") {
											alert("ERROR: unexpected node " + attribute_node.Name + " received in response array!");
										}
									}
									successCallback(object_details);
								} else {
									alert("Object[" + obj_id + "] updated");
								}
			            	} else {
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}
		
		public void createObject(int parent_obj_id, string type, Dictionary<string,string> attributes,
		                         AlsarexAPICreateObjectCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			// type is escaped because it sits in an attribute, while parent_obj_id is an int and
			// needs no escaping.
			string requestText = "<create_object parent_obj_id=\"" + parent_obj_id + "\" type=\"" + this.xmlEncode(type) + "\">";
			foreach (KeyValuePair<string, string> entry in attributes) {
				string name = this.xmlEncode(entry.Key);
				string value = entry.Value;
				if (value.IndexOf("\n")  != -1 ||
				    value.IndexOf("<")   != -1 || 
				    value.IndexOf(">")   != -1 || 
				    value.IndexOf("\"")  != -1 ||
				    value.IndexOf("&")   != -1 
				   ) {
					requestText += "<attribute name=\"" + name + "\"><![CDATA[" + this.cdataEncode(value) + "]]></attribute>";
				} else {
					// Example: "line1\nline2" goes into a CDATA child, while "a\tb" is sent inline
					// as value="a&#9;b".
					requestText += "<attribute name=\"" + name + "\" value=\"" + value.Replace("\t", "&#9;").Replace("\r", "&#13;") + "\"/>";
				}
			}
			requestText += "</create_object>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
			            	if (response.Name == "object_created") {
			            		// The new id comes from the obj_id attribute of <object_created>;
			            		// a non-numeric value throws and ends in an alert.
			            		int new_obj_id = Int32.Parse(response.Attributes.GetNamedItem("obj_id").Value);
								if (successCallback != null)
									successCallback(new_obj_id);
								else
									alert("New object created: " + new_obj_id);
			            	} else {
			            		string error = "Unexpected API response: " + response.Name;
								if (errorCallback != null)
									errorCallback(error);
								else
									alert("ERROR: " + error);
			            	}
			            }, errorCallback);
		}
		
		public void addDependency(int determinant_obj_id, int dependant_obj_id, 
		                          AlsarexAPIDependencyAddedCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
		    AlsarexAPICallback responseHandler = delegate(XmlNode response) {
		    	if (response.Name == "dependency") {
		    		// A successful reply is a <dependency> element whose obj_id is the id the
		    		// server gave the new dependency.
		    		int new_obj_id = Int32.Parse(response.Attributes.GetNamedItem("obj_id").Value);
		    		if (successCallback != null)
		    			successCallback(new_obj_id);
		    		else
		    			alert("New dependency added: " + new_obj_id);
		    	} else {
		    		string error = "Unexpected API response: " + response.Name;
		    		if (errorCallback != null)
		    			errorCallback(error);
		    		else
		    			alert("ERROR: " + error);
		    	}
		    };
		    
			// Both ids must be positive. Example: (12, 0) reports "Cannot add dependency with
			// determinant_id = 12 and dependant_id = 0" without contacting the server.
			if (determinant_obj_id > 0 && dependant_obj_id > 0) {
		    	string requestText = "<add_dependency determinant=\"" + determinant_obj_id + "\" dependant=\"" + dependant_obj_id + "\"/>";
				sendRequest(requestText, responseHandler, errorCallback);
			} else { 
				string error = "Cannot add dependency with determinant_id = " + determinant_obj_id + " and dependant_id = " + dependant_obj_id;
				if (errorCallback != null)
					errorCallback(error);
				else
					alert("ERROR: " + error);
			}
		}
		
		/// <summary>
		/// Converts one reply node into a plain .NET value chosen by its element name, and recurses
		/// into array entries.
		/// </summary>
		private object processCallResponse(XmlNode xml_node) {
			object result = null;
			// A text node yields whatever its next sibling converts to, so text ahead of the value
			// element is skipped.
			if (xml_node.Name == "#text") {
				result = this.processCallResponse(xml_node.NextSibling);
			} else if (xml_node.Name == "array") {
				// Example: <array><entry key="a"><string value="x"/></entry><entry
				// key="b"><boolean value="true"/></entry></array> gives {a: "x", b: true}.
				result = new Dictionary<string,object>();
				if (xml_node.HasChildNodes) {
					for (XmlNode subnode = xml_node.FirstChild; subnode != null; subnode = subnode.NextSibling) {
						if (subnode.Name == "entry") {
							string key = subnode.Attributes.GetNamedItem("key").Value;
							// Each entry's value is its first child, converted recursively, so
							// arrays may nest; a null result leaves the key out.
							object val = processCallResponse(subnode.FirstChild);
							if (val != null)
								((Dictionary<string,object>) result)[key] = val;
						} else {
							alert("ERROR: unexpected node " + subnode.Name + " received in response array!");
						}
					}
				}
			} else if (xml_node.Name == "object") {
				// Flattened the same way as in getObjectDetails: XML attributes first, then named
				// <attribute> children, which overwrite on a name clash.
				result = new Dictionary<string,string>();
				foreach (XmlAttribute attr in xml_node.Attributes) {
					((Dictionary<string,string>) result)[attr.Name] = attr.Value;
				}
				for (XmlNode attribute_node = xml_node.FirstChild; attribute_node != null; attribute_node = attribute_node.NextSibling) {
					if (attribute_node.Name == "attribute") {
						((Dictionary<string,string>) result)[attribute_node.Attributes.GetNamedItem("name").Value] = attribute_node.InnerText;
					}
				}
			} else if (xml_node.Name == "object_details") {
				result = new Dictionary<string,string>();
				foreach (XmlAttribute attr in xml_node.Attributes) {
					((Dictionary<string,string>) result)[attr.Name] = attr.Value;
				}
				for (XmlNode attribute_node = xml_node.FirstChild; attribute_node != null; attribute_node = attribute_node.NextSibling) {
					if (attribute_node.Name == "attribute") {
						((Dictionary<string,string>) result)[attribute_node.Attributes.GetNamedItem("name").Value] = attribute_node.InnerText;
					}
				}
			} else if (xml_node.Name == "boolean") {
				// Only the exact text "true" gives true, so "True" or "1" give false.
				result = (xml_node.Attributes.GetNamedItem("value").Value == "true");
			} else if (xml_node.Name == "string") {
				result = xml_node.Attributes.GetNamedItem("value").Value;
			} else {
				// Any other element yields its text content as a string, so numbers arrive
				// unparsed.
				result = xml_node.InnerText;
			}
			return result;
		}
		
		/// <summary>
		/// The result is a Dictionary&lt;string,object&gt;, a Dictionary&lt;string,string&gt;, a
		/// bool or a string depending on the reply, so the callback must check its type before
		/// casting.
		/// </summary>
		public void call(int obj_id, string method, Dictionary<string,string> parameters, 
		                 bool include_object_details, AlsarexAPICallCallback successCallback, AlsarexAPIErrorCallback errorCallback) {
			string requestText;
			// The flag is sent only when true; false simply leaves the attribute out.
			if (include_object_details)
				requestText = "<call obj_id=\"" + obj_id + "\" method=\"" + this.xmlEncode(method) + "\" include_object_details=\"true\">";
			else
		    	requestText = "<call obj_id=\"" + obj_id + "\" method=\"" + this.xmlEncode(method) + "\">";
			foreach (KeyValuePair<string, string> entry in parameters) {
				string name = this.xmlEncode(entry.Key);
				string value = entry.Value;
				if (value.IndexOf("\n")  != -1 ||
				    value.IndexOf("<")   != -1 || 
				    value.IndexOf(">")   != -1 || 
				    value.IndexOf("\"")  != -1 ||
				    value.IndexOf("&")   != -1 
				   ) {
					requestText += "<parameter name=\"" + name + "\"><![CDATA[" + this.cdataEncode(value) + "]]></parameter>";
				} else {
					requestText += "<parameter name=\"" + name + "\" value=\"" + value.Replace("\t", "&#9;").Replace("\r", "&#13;") + "\"/>";
				}
			}
			requestText += "</call>";
			sendRequest(requestText,
			            delegate(XmlNode response) {
		    				if (successCallback != null) {
								// Every reply child goes through the converter whatever its
								// element name, so no reply is treated as unexpected here.
								object result = this.processCallResponse(response);
		    					successCallback(result);
		    				} else {
		    					alert("Method call returned result: " + response.OuterXml);
		    				}
			            }, errorCallback);
		}
		
		private void alert(string message) {
			// The box is modal and blocks until dismissed. Because sendRequest is synchronous,
			// this also holds up the rest of the reply handling.
			MessageBox.Show(message, "ALERT", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}
	}
}
