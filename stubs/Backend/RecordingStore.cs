using System;
using System.Collections.Generic;
using System.Linq;
using GameLogic;
using GameLogic.Utility;
using GameLogic.WebService.Model;
using Newtonsoft.Json.Linq;

namespace Backend
{
	/// <summary>
	/// The store that game servers upload their matches' recordings to and clients fetch them from (S3 in the game's
	/// services), with the web service's two calls about it: recordmatch, which says whether a starting match is
	/// recorded and mints its recording id (its path in the store, without the .sr extension), and spectaterandom, which
	/// names the address of a random uploaded recording. A recording is put and got at /&lt;id&gt;.sr, its metadata the
	/// x-amz-meta-* headers it was put with.
	/// </summary>
	public class RecordingStore
	{
		public const string Folder = "recordings/";

		public class Recording
		{
			public byte[] data;
			public Dictionary<string, string> metadata = new Dictionary<string, string>();
		}

		readonly object gate = new object();
		readonly Random random = new Random();

		// By id; a recording not yet uploaded has no data.
		public readonly Dictionary<string, Recording> recordings = new Dictionary<string, Recording>();

		/// <summary>
		/// A match with players is recorded.
		/// </summary>
		public JObject RecordMatch(JObject request)
		{
			lock (gate)
			{
				var response = new RecordMatch.Response();
				response.shouldRecord = request.ToObject<RecordMatch.Request>().playerCount > 0;
				if (response.shouldRecord)
				{
					response.recordingId = Folder + GameSparksService.NewId();
					recordings[response.recordingId] = new Recording();
				}
				return JObject.FromObject(response);
			}
		}

		/// <summary>
		/// The address (under the store's, baseUrl) of one of the uploaded recordings, or null when there is none.
		/// </summary>
		public JObject SpectateRandom(string baseUrl)
		{
			lock (gate)
			{
				List<string> uploaded = recordings.Where(r => r.Value.data != null).Select(r => r.Key).ToList();
				string url = uploaded.Count > 0 ? baseUrl + SpectateRecorder.PathWithExtension(uploaded[random.Next(uploaded.Count)]) : null;
				return JObject.FromObject(new SpectateRandom.Response { s3url = url });
			}
		}

		// The id of a recording's path in the store ("/recordings/<id>.sr"), or null for another path.
		public static string Id(string path)
		{
			string extension = SpectateRecorder.PathWithExtension("");
			return path.StartsWith("/" + Folder) && path.EndsWith(extension) ? path.Substring(1, path.Length - 1 - extension.Length) : null;
		}

		/// <summary>
		/// Only to an id that recordmatch minted; false for another.
		/// </summary>
		public bool Put(string id, byte[] data, Dictionary<string, string> metadata)
		{
			lock (gate)
			{
				Recording recording;
				if (!recordings.TryGetValue(id, out recording))
					return false;
				recording.data = data;
				recording.metadata = metadata;
				return true;
			}
		}

		public Recording Get(string id)
		{
			lock (gate)
			{
				Recording recording;
				return recordings.TryGetValue(id, out recording) && recording.data != null ? recording : null;
			}
		}
	}
}
