using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using GameLogic.Interfaces;
using GameLogic.Stats;
using GameLogic.Utility;
using GameLogic.WebService.Model;
using Newtonsoft.Json;

namespace GameLogic
{
    /// <summary>
    /// The server's spectate manager, over the web service at webServiceUrl: a match is recorded when the service
    /// answers so (RecordMatch), under the recording id it gives, and the finished recording (SpectateRecorder's .sr
    /// file) is uploaded to the recordings store at that id, with the match's players in its metadata, then removed.
    /// Both calls run away from the game loop, which hears the first's answer as its StartRecording event.
    /// </summary>
    public class ServerSpectateManager : ISpectateManager
    {
        public const string RecordMatchPath = "/recordmatch";
        public const string MetadataHeaderPrefix = "x-amz-meta-";

        readonly ILogger logger;
        readonly string webServiceUrl;

        public ServerSpectateManager(ILogger logger, string webServiceUrl)
        {
            this.logger = logger;
            this.webServiceUrl = webServiceUrl;
        }

        public void CheckToRecord(GameServer gameServer, int playerCount)
        {
            var request = new RecordMatch.Request();
            request.playerCount = playerCount;
            Task.Run(() =>
            {
                try
                {
                    string answer = Send(HttpMethod.Post, RecordMatchPath, new StringContent(JsonConvert.SerializeObject(request)));
                    var response = JsonConvert.DeserializeObject<RecordMatch.Response>(answer);
                    if (response.shouldRecord)
                    {
                        gameServer.QueueEvent(GameServer.ServerEvent.Type.StartRecording, response.recordingId);
                    }
                }
                catch (Exception e)
                {
                    logger.Warning("Checking to record failed: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Each player of the match is in the metadata by its index in the tracker: its player id, name and team.
        /// </summary>
        public void UploadRecording(string recordingId, string recordingName, Tracker tracker)
        {
            var metadata = new Dictionary<string, string>();
            for (int i = 0; i < tracker.playerMatchStats.Count; i++)
            {
                PlayerMatchStats stats = tracker.playerMatchStats[i];
                S3Utility.AddMetadata(metadata, "id", i, stats.playerId);
                S3Utility.AddMetadata(metadata, "name", i, stats.nickname);
                S3Utility.AddMetadata(metadata, "team", i, stats.team.ToString());
            }
            string path = SpectateRecorder.PathWithExtension(recordingName);
            Task.Run(() =>
            {
                try
                {
                    var content = new ByteArrayContent(File.ReadAllBytes(path));
                    foreach (var entry in metadata)
                    {
                        content.Headers.Add(MetadataHeaderPrefix + entry.Key, entry.Value);
                    }
                    Send(HttpMethod.Put, "/" + SpectateRecorder.PathWithExtension(recordingId), content);
                    File.Delete(path);
                    logger.Debug("Uploaded recording " + recordingId);
                }
                catch (Exception e)
                {
                    logger.Warning("Uploading recording " + recordingId + " failed: " + e.Message);
                }
            });
        }

        // Blocks its task on the call; a status other than success throws.
        string Send(HttpMethod method, string path, HttpContent content)
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(method, webServiceUrl + path);
                request.Content = content;
                var response = client.SendAsync(request).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }

        public void Stop()
        {
        }
    }
}
