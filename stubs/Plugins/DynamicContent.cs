// Stand-in for the vendor content pipeline (DynamicContent): fetches registered files from a base URL or folder, one step per frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using Zenmetor.ABTesting;
using Zenmetor.DynamicContentPipeline.ForcedUpdate;

namespace Zenmetor.DynamicContentPipeline.ForcedUpdate
{
	public class ForcedUpdateResolver
	{
		private readonly Action stop;

		internal ForcedUpdateResolver(Action stop)
		{
			this.stop = stop;
		}

		public void StopPipeline()
		{
			stop();
		}
	}
}

namespace Zenmetor.ABTesting
{
	public class GluonABTestingResolver
	{
		public string cgsCode;

		public GluonABTestingResolver(string cgsCode)
		{
			this.cgsCode = cgsCode;
		}
	}
}

namespace Zenmetor.DynamicContentPipeline
{
	public class ABTestingResolution
	{
		public string VariantId;
		public Dictionary<string, string> Data = new Dictionary<string, string>();
	}

	public static class CustomConfigs
	{
		// Key is null for a plain file; Urls is null for an A/B-tested file.
		internal sealed class Registration
		{
			public string[] Urls;
			public string Key;
			public string LocalPath;
		}

		internal static readonly List<Registration> Registrations = new List<Registration>();

		public static void RegisterDownloadableFile(string[] urls, string localPath)
		{
			if (localPath == null)
			{
				throw new ArgumentNullException("localPath");
			}
			Registrations.Add(new Registration { Urls = urls == null ? new string[0] : (string[])urls.Clone(), LocalPath = localPath });
		}

		public static void RegisterABTestedDownloadableFile(string key, string localPath)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (localPath == null)
			{
				throw new ArgumentNullException("localPath");
			}
			Registrations.Add(new Registration { Key = key, LocalPath = localPath });
		}

		public static void UnregisterAll()
		{
			Registrations.Clear();
		}
	}

	public static class DynamicContent
	{
		public enum UpdateScope
		{
			AssetBundles,
			CustomDynamicContent
		}

		public static readonly Dictionary<UpdateScope, float> ProgressMeterSplitting = new Dictionary<UpdateScope, float>
		{
			{ UpdateScope.AssetBundles, 0.5f },
			{ UpdateScope.CustomDynamicContent, 0.5f }
		};

		public static Action<ForcedUpdateResolver> OnObsoleteForcedUpdate;
		public static Action<ForcedUpdateResolver> OnDeprecatedForcedUpdate;
		public static Action<Exception> OnFail;
		public static Action OnSuccess;

		private const string VersionConfigName = "Version.config";
		private const string ABTestingConfigName = "ABTesting.config";

		private static readonly HttpClient Http = new HttpClient();

		private static string baseUrl;
		private static GluonABTestingResolver abResolver;
		private static bool initialized;
		private static Runner runner;
		private static Run current;
		private static ABTestingResolution resolution = NewDefaultResolution();

		public static ABTestingResolution ABTestingResolution
		{
			get
			{
				return resolution;
			}
		}

		public static float Progress
		{
			get
			{
				Run run = current;
				if (run == null)
				{
					return 0f;
				}
				if (run.Succeeded)
				{
					return 1f;
				}
				float fraction = run.Files.Count == 0 ? 0f : (float)run.FetchedCount / run.Files.Count;
				float bundles = Share(UpdateScope.AssetBundles);
				float custom = Share(UpdateScope.CustomDynamicContent);
				float sum = bundles + custom;
				if (sum <= 0f)
				{
					return fraction;
				}
				return Math.Min(1f, Math.Max(0f, (bundles + custom * fraction) / sum));
			}
		}

		public static void Init(string baseUrl, GluonABTestingResolver resolver)
		{
			Stop(current);
			DynamicContent.baseUrl = baseUrl;
			abResolver = resolver;
			initialized = true;
		}

		// Starts a new run over a snapshot of the current registrations; a run still in progress is stopped first.
		public static void StartContentUpdate()
		{
			if (!initialized || baseUrl == null)
			{
				throw new InvalidOperationException("DCP: DynamicContent.Init must be given a base URL before StartContentUpdate");
			}
			Stop(current);
			if (runner == null)
			{
				// In Unity a MonoBehaviour made with new belongs to no GameObject and its Update
				// is never called.
				runner = new Runner();
			}
			resolution = NewDefaultResolution();
			current = new Run
			{
				BaseUrl = baseUrl,
				Resolver = abResolver,
				Files = new List<CustomConfigs.Registration>(CustomConfigs.Registrations),
				Stage = Stage.VersionCheck,
				Cancel = new CancellationTokenSource(),
				Active = true
			};
		}

		public static bool IsUpdateInProgress()
		{
			return current != null && current.Active;
		}

		private enum Stage
		{
			VersionCheck,
			ABTesting,
			Files
		}

		private enum Outcome
		{
			Continue,
			Obsolete,
			Deprecated,
			Success
		}

		private sealed class Run
		{
			public string BaseUrl;
			public GluonABTestingResolver Resolver;
			public List<CustomConfigs.Registration> Files;
			public Stage Stage;
			public int FetchedCount;
			public int UrlIndex;
			public List<string> UrlFailures = new List<string>();
			public Task<byte[]> Pending;
			public string PendingUrl;
			public CancellationTokenSource Cancel;
			public bool Active;
			public bool Succeeded;
		}

		private sealed class FetchFailed : Exception
		{
			public readonly string Reason;

			public FetchFailed(string reason, Exception inner) : base("DCP: could not fetch " + reason, inner)
			{
				Reason = reason;
			}
		}

		private sealed class VersionConfig
		{
			public string minimumVersion;
			public string recommendedVersion;
		}

		// Drives the current run: the player loop calls Update once per frame.
		private sealed class Runner : MonoBehaviour
		{
			private void Update()
			{
				Step();
			}
		}

		private static void Step()
		{
			Run run = current;
			if (run == null || !run.Active)
			{
				return;
			}
			if (Application.internetReachability == NetworkReachability.NotReachable)
			{
				Fail(run, new Exception("No internet connection"));
				return;
			}
			Outcome outcome;
			try
			{
				outcome = Advance(run);
			}
			catch (Exception e)
			{
				Fail(run, e);
				return;
			}
			// Handlers run outside the try, so an exception thrown by game code is not reported as a pipeline failure.
			if (outcome == Outcome.Obsolete)
			{
				Action<ForcedUpdateResolver> handler = OnObsoleteForcedUpdate;
				if (handler != null)
				{
					handler(new ForcedUpdateResolver(() => Stop(run)));
				}
			}
			else if (outcome == Outcome.Deprecated)
			{
				Action<ForcedUpdateResolver> handler = OnDeprecatedForcedUpdate;
				if (handler != null)
				{
					handler(new ForcedUpdateResolver(() => Stop(run)));
				}
			}
			else if (outcome == Outcome.Success)
			{
				run.Succeeded = true;
				Stop(run);
				Action handler = OnSuccess;
				if (handler != null)
				{
					handler();
				}
			}
		}

		private static Outcome Advance(Run run)
		{
			switch (run.Stage)
			{
				case Stage.VersionCheck:
					return CheckVersion(run);
				case Stage.ABTesting:
					ResolveABTesting(run);
					return Outcome.Continue;
				default:
					return FetchNextFile(run);
			}
		}

		private static Outcome CheckVersion(Run run)
		{
			string url = Combine(run.BaseUrl, VersionConfigName);
			byte[] data;
			if (!Poll(run, url, true, out data))
			{
				return Outcome.Continue;
			}
			run.Stage = Stage.ABTesting;
			if (data == null)
			{
				return Outcome.Continue;
			}
			VersionConfig config = ParseJson<VersionConfig>(url, data);
			if (config == null)
			{
				return Outcome.Continue;
			}
			Version app = ParseVersion(Application.version, "Application.version");
			if (!string.IsNullOrEmpty(config.minimumVersion) && app < ParseVersion(config.minimumVersion, "minimumVersion in " + url))
			{
				return Outcome.Obsolete;
			}
			if (!string.IsNullOrEmpty(config.recommendedVersion) && app < ParseVersion(config.recommendedVersion, "recommendedVersion in " + url))
			{
				return Outcome.Deprecated;
			}
			return Outcome.Continue;
		}

		private static void ResolveABTesting(Run run)
		{
			if (run.Resolver == null)
			{
				resolution = NewDefaultResolution();
				run.Stage = Stage.Files;
				return;
			}
			string url = Combine(run.BaseUrl, ABTestingConfigName);
			byte[] data;
			if (!Poll(run, url, true, out data))
			{
				return;
			}
			ABTestingResolution result = data == null ? null : ParseJson<ABTestingResolution>(url, data);
			if (result == null)
			{
				result = NewDefaultResolution();
			}
			if (string.IsNullOrEmpty(result.VariantId))
			{
				result.VariantId = "default";
			}
			if (result.Data == null)
			{
				result.Data = new Dictionary<string, string>();
			}
			foreach (CustomConfigs.Registration file in run.Files)
			{
				if (file.Key != null && !result.Data.ContainsKey(file.Key))
				{
					result.Data[file.Key] = Path.GetFileName(file.LocalPath);
				}
			}
			resolution = result;
			run.Stage = Stage.Files;
		}

		private static Outcome FetchNextFile(Run run)
		{
			if (run.FetchedCount >= run.Files.Count)
			{
				return Outcome.Success;
			}
			CustomConfigs.Registration file = run.Files[run.FetchedCount];
			string[] urls = RemoteUrls(run, file);
			if (urls.Length == 0)
			{
				throw new Exception("DCP: no URL registered for " + file.LocalPath);
			}
			string url = urls[run.UrlIndex];
			byte[] data;
			try
			{
				if (!Poll(run, url, false, out data))
				{
					return Outcome.Continue;
				}
			}
			catch (FetchFailed e)
			{
				run.UrlFailures.Add(e.Reason);
				run.UrlIndex++;
				if (run.UrlIndex >= urls.Length)
				{
					throw new Exception("DCP: could not fetch " + string.Join("; ", run.UrlFailures), e);
				}
				return Outcome.Continue;
			}
			string localPath = Path.GetFullPath(file.LocalPath);
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(localPath));
				File.WriteAllBytes(localPath, data);
			}
			catch (Exception e)
			{
				throw new Exception("DCP: could not save " + url + " to " + localPath + ": " + e.Message, e);
			}
			Debug.Log("DCP: fetched " + RemoteName(url));
			run.FetchedCount++;
			run.UrlIndex = 0;
			run.UrlFailures.Clear();
			return run.FetchedCount >= run.Files.Count ? Outcome.Success : Outcome.Continue;
		}

		// A plain file lists its own URLs; an A/B-tested file is fetched from the base URL under its resolved name.
		private static string[] RemoteUrls(Run run, CustomConfigs.Registration file)
		{
			if (file.Key == null)
			{
				return file.Urls;
			}
			string name;
			if (!resolution.Data.TryGetValue(file.Key, out name) || string.IsNullOrEmpty(name))
			{
				name = Path.GetFileName(file.LocalPath);
			}
			return new string[] { Combine(run.BaseUrl, name) };
		}

		// Starts fetching url if nothing is pending; true once the fetch is over, with data null for a missing optional file.
		// A failed fetch throws FetchFailed, whose message names the URL.
		private static bool Poll(Run run, string url, bool optional, out byte[] data)
		{
			data = null;
			if (run.Pending == null || run.PendingUrl != url)
			{
				run.PendingUrl = url;
				run.Pending = StartFetch(url, optional, run.Cancel.Token);
			}
			Task<byte[]> task = run.Pending;
			if (!task.IsCompleted)
			{
				return false;
			}
			run.Pending = null;
			run.PendingUrl = null;
			if (task.IsFaulted)
			{
				Exception inner = task.Exception.InnerException;
				throw new FetchFailed(inner != null ? inner.Message : url + " (fetch failed)", inner);
			}
			if (task.IsCanceled)
			{
				throw new FetchFailed(url + " (fetch was cancelled)", null);
			}
			data = task.Result;
			return true;
		}

		private static Task<byte[]> StartFetch(string url, bool optional, CancellationToken cancel)
		{
			if (IsHttp(url))
			{
				return FetchHttpAsync(url, optional, cancel);
			}
			try
			{
				string path = LocalPathOf(url);
				if (!File.Exists(path))
				{
					if (optional)
					{
						return Task.FromResult<byte[]>(null);
					}
					return Task.FromException<byte[]>(new FileNotFoundException(url + " (file not found)", path));
				}
				return Task.FromResult(File.ReadAllBytes(path));
			}
			catch (Exception e)
			{
				return Task.FromException<byte[]>(new IOException(url + " (" + e.Message + ")", e));
			}
		}

		private static async Task<byte[]> FetchHttpAsync(string url, bool optional, CancellationToken cancel)
		{
			HttpResponseMessage response;
			try
			{
				response = await Http.GetAsync(url, cancel).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				throw new HttpRequestException(url + " (" + e.Message + ")", e);
			}
			using (response)
			{
				if (optional && response.StatusCode == HttpStatusCode.NotFound)
				{
					return null;
				}
				if (!response.IsSuccessStatusCode)
				{
					throw new HttpRequestException(url + " (HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase + ")");
				}
				try
				{
					return await response.Content.ReadAsByteArrayAsync(cancel).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					throw new HttpRequestException(url + " (" + e.Message + ")", e);
				}
			}
		}

		private static void Stop(Run run)
		{
			if (run == null || !run.Active)
			{
				return;
			}
			run.Active = false;
			run.Pending = null;
			run.Cancel.Cancel();
		}

		private static void Fail(Run run, Exception error)
		{
			Stop(run);
			Action<Exception> handler = OnFail;
			if (handler != null)
			{
				handler(error);
			}
		}

		private static float Share(UpdateScope scope)
		{
			float share;
			return ProgressMeterSplitting.TryGetValue(scope, out share) ? Math.Max(0f, share) : 0f;
		}

		private static ABTestingResolution NewDefaultResolution()
		{
			return new ABTestingResolution { VariantId = "default" };
		}

		private static T ParseJson<T>(string url, byte[] data) where T : class
		{
			try
			{
				return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
			}
			catch (Exception e)
			{
				throw new Exception("DCP: could not read " + url + ": " + e.Message, e);
			}
		}

		// Reads the leading "1.2.3" of a version string; missing parts count as 0, so "1.0" equals "1.0.0".
		private static Version ParseVersion(string text, string what)
		{
			string trimmed = (text ?? "").Trim();
			int end = 0;
			while (end < trimmed.Length && (char.IsDigit(trimmed[end]) || trimmed[end] == '.'))
			{
				end++;
			}
			string numbers = trimmed.Substring(0, end).Trim('.');
			if (numbers.Length > 0 && numbers.IndexOf('.') < 0)
			{
				numbers += ".0";
			}
			Version parsed;
			if (!Version.TryParse(numbers, out parsed))
			{
				throw new FormatException("DCP: " + what + " \"" + text + "\" is not a version number");
			}
			return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
		}

		private static bool IsHttp(string url)
		{
			return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
		}

		// A folder server path: file:// URLs are accepted, and a relative path is taken from the application's folder.
		private static string LocalPathOf(string url)
		{
			string path = url;
			if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{
				path = new Uri(url).LocalPath;
			}
			if (!Path.IsPathRooted(path))
			{
				path = Path.Combine(AppContext.BaseDirectory, path);
			}
			return Path.GetFullPath(path);
		}

		private static string Combine(string root, string name)
		{
			return root.TrimEnd('/', '\\') + "/" + name;
		}

		private static string RemoteName(string url)
		{
			return url.Substring(url.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
		}
	}
}
