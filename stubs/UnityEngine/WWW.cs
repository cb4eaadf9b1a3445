// Stands in for the Unity engine: WWW web requests (loopback only) and WWWForm.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public sealed class WWWForm
	{
		internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

		public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));

		public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(CultureInfo.InvariantCulture));
	}

	// GET, or POST of a form, run in the background; the result is handed over under a lock.
	public sealed class WWW
	{
		static readonly HttpClient http = new HttpClient();
		readonly object gate = new object();
		volatile bool done;
		string failure;
		byte[] received;

		public WWW(string url) : this(url, null)
		{
		}

		public WWW(string url, WWWForm form)
		{
			this.url = url;
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				Finish(null, "Invalid URL: " + url);
			}
			else if (!uri.IsLoopback)
			{
				// Only this machine can be reached here; anything else fails as an unreachable host does.
				Finish(null, "Cannot connect to destination host");
			}
			else
			{
				Task.Run(() => Fetch(uri, form));
			}
		}

		public string url { get; private set; }

		public bool isDone => done;

		// Null on success.
		public string error
		{
			get
			{
				lock (gate)
				{
					return failure;
				}
			}
		}

		public byte[] bytes
		{
			get
			{
				lock (gate)
				{
					return received ?? new byte[0];
				}
			}
		}

		public string text => Encoding.UTF8.GetString(bytes);

		public Texture2D texture
		{
			get
			{
				Texture2D t = new Texture2D();
				t.LoadImage(bytes);
				return t;
			}
		}

		// Percent-decoding; '+' is left as it is.
		public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s);

		async Task Fetch(Uri uri, WWWForm form)
		{
			try
			{
				using (HttpResponseMessage response = form == null
					? await http.GetAsync(uri).ConfigureAwait(false)
					: await http.PostAsync(uri, new FormUrlEncodedContent(form.fields)).ConfigureAwait(false))
				{
					byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					Finish(body, response.IsSuccessStatusCode ? null : ((int)response.StatusCode + " " + response.ReasonPhrase).Trim());
				}
			}
			catch (Exception e)
			{
				Finish(null, e.Message);
			}
		}

		void Finish(byte[] body, string message)
		{
			lock (gate)
			{
				received = body;
				failure = message;
			}
			done = true;
		}
	}
}
