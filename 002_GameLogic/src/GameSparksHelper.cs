/*
 * Talks to the GameSparks REST service. LoadConfig reads per-environment keys and credentials from
 * a bundled JSON resource, and GetGameSparksAPIResponse posts a request with a chosen credential
 * and returns the raw reply body. The player and server variants choose that credential.
 * GetProfiles and UpdatePlayerStats send a LogEventRequest with server credentials and pull the
 * profiles list out of the reply's scriptData. Each call blocks until the HTTP response arrives,
 * and a non-success status comes back as null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using GameLogic.Interfaces;
using Newtonsoft.Json;


namespace GameLogic {
    public static class GameSparksHelper
    {
        /// <summary>
        /// Shape of the JSON resource: one Environment per named deployment, matched to the JSON by
        /// field name.
        /// </summary>
        public class GameSparksConfig
        {
			// For PlayerId is not null, it should be used for the Credentail & Secret Keys instead of the Player values defined in the Json file
			// This is how get a different "player" within the same environment

            public class Credential 
            {
                public string credential;

                public string secret;

                public string playerId;  // a player account in game sparks (user-id)
            }

            public class Environment
            {
                public string apiKey;

                public string stage;

                // Where set, the backend's address (host:port), reached over plain HTTP in place of the service's own host.
                public string address;

                public Credential server;

                /// <summary>
                /// Only credential and secret are used from this entry; GetPlayerCredential pairs
                /// them with a caller-supplied playerId.
                /// </summary>
                public Credential player;              

                public Credential GetServerCredential()
                {
                    var credential = server;
                    return credential;
                }

                /// <summary>
                /// Returns a new Credential each call, so the stored player entry is not changed;
                /// throws if no player entry was configured.
                /// </summary>
                public Credential GetPlayerCredential(string playerId)
                {
                    var credential = player;
                    var newCred = new Credential() {credential = credential.credential, secret = credential.secret, playerId = playerId};
                    return newCred;
                }
            }

            public Environment dev;

            public Environment prod;

            public Environment beta;

            public Environment lotcheck1;

            public Environment lotcheck2;
        }

        public const string ProductionEnvString = "prod";


        /// <summary>
        /// Reads the whole resource as UTF-8 and returns the section named by env; an unknown name
        /// throws ArgumentException, and a known name whose section is absent from the JSON returns
        /// null.
        /// </summary>
        public static GameSparksConfig.Environment LoadConfig( IPlatform platform, string env, ILogger logger )
        {
            var configStream = platform.LoadResource( "GameSparksEnvironments.json", "" );
            // Rewinds in case the returned stream is not at its start.
            configStream.Position = 0;
            string configText = null;
            using (StreamReader sr = new StreamReader(configStream, Encoding.UTF8))
            {
                configText = sr.ReadToEnd().TrimEnd().Trim();
            }
            var gsEnvConfig = JsonConvert.DeserializeObject<GameSparksConfig>(configText);
            switch( env )
            {
                case "dev": return gsEnvConfig.dev;
                case ProductionEnvString: return gsEnvConfig.prod;
                case "beta": return gsEnvConfig.beta;
                case "lotcheck1": return gsEnvConfig.lotcheck1;
                case "lotcheck2": return gsEnvConfig.lotcheck2;
                default: throw new ArgumentException( env + " is not a valid GameSparks environment" );
            }
        }
        
        public static string GetGameSparksAPIResponse(GameSparksConfig.Environment environment, GameSparksConfig.Credential credential, string requestClass, Dictionary<string, object> body, ILogger logger)
        {
			string response = null;

            var apiKey = environment.apiKey;
            var stage = environment.stage;
            // The host chosen here is used for both the logged URI and the one actually requested.
            string host = environment.address != null ? $"http://{environment.address}" : $"https://{apiKey}.{stage}.gamesparks.net";
            string uriBase = $"{host}/rs/{credential.credential}/{credential.secret}/{requestClass}";
            body["@class"] = $".{requestClass}";
            body["playerId"] = credential.playerId;

            var json = JsonConvert.SerializeObject(body);
            // The logged URI replaces the secret with asterisks; the body is logged as is.
            logger.Debug("---- REQUEST URI: " + $"{host}/rs/{credential.credential}/***/{requestClass}");
            logger.Debug("---- REQUEST BODY: " + json);

            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, uriBase);
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                request.Headers.Add("Accept","application/json");
                // Result blocks the calling thread until the reply arrives; a transport failure
                // surfaces as an exception rather than null.
                var httpResponse = client.SendAsync(request).Result;

                if ( httpResponse.IsSuccessStatusCode )
                {
                    var content = httpResponse.Content;
                    response = content.ReadAsStringAsync().Result;
                }
                else
                {
                    logger.Debug("---- GS ERROR: " + httpResponse.Content);
                }
            }
			return response;
        }

		public static string GetGameSparksPlayerAPIResponse(GameSparksConfig.Environment env, string playerId, string requestClass, Dictionary<string, object> body, ILogger logger)
        {
			var credential = env.GetPlayerCredential(playerId);
			return GetGameSparksAPIResponse(env, credential, requestClass, body, logger);
        }

		public static string GetGameSparksServerAPIResponse(GameSparksConfig.Environment env, string requestClass, Dictionary<string, object> body, ILogger logger)
		{
			var credential = env.GetServerCredential();
			return GetGameSparksAPIResponse(env, credential, requestClass, body, logger);
		}


		// ------------- HIGH LEVEL API ----------------

		class GSPlayerStatsResponse
        {
            public GSPlayerStatsScriptData scriptData;
        }

        /// <summary>
        /// Only the profiles list inside scriptData is mapped; other reply fields are ignored
        /// during deserialization.
        /// </summary>
        class GSPlayerStatsScriptData
        {
            public List<Profile> profiles; 
        }

		/// <summary>
		/// Asks the server-side getProfiles event for the given player ids; returns null when the
		/// request fails or the reply has no scriptData.profiles.
		/// </summary>
		public static List<Profile> GetProfiles(GameSparksConfig.Environment env, List<string> playerIds, ILogger logger)
		{

			List<Profile> profiles = null;

			// call backend api to get profile stats
			var body = new Dictionary<string, object>();
			body["playerIds"] = playerIds;
			body["eventKey"] = "getProfiles";

			var response = GetGameSparksServerAPIResponse(env, "LogEventRequest", body, logger);

			if( response != null )
			{
				var gsResponse = JsonConvert.DeserializeObject<GSPlayerStatsResponse>( response );
				profiles = gsResponse?.scriptData?.profiles;
			}

			return profiles;
		}

		/// <summary>
		/// Sends the profiles and the match type as its integer value to the updatePlayerStats
		/// event, and returns the profiles in the reply, null under the same conditions as
		/// GetProfiles.
		/// </summary>
		public static List<Profile> UpdatePlayerStats(GameSparksConfig.Environment env, List<Profile> profiles, MatchType matchType, ILogger logger)
		{
			List<Profile> updatedProfiles = null;
			var body = new Dictionary<string, object>();
			body["eventKey"] = "updatePlayerStats";
			body["stats"] = profiles;
			body["matchType"] = (int)matchType;

			var response = GetGameSparksServerAPIResponse(env, "LogEventRequest", body, logger);
			if( response != null )
			{
				var gsResponse = JsonConvert.DeserializeObject<GSPlayerStatsResponse>( response );
				updatedProfiles = gsResponse?.scriptData?.profiles;
			}
			return updatedProfiles;
		}
	}
}
