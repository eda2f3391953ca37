/*
 * Builds the web service's request addresses by picking a base for the environment, letting
 * serviceUrl replace it, then appending a path; also holds the JSON request headers and the
 * matchmaker's paths that callers pass in as that path.
 */
using System;
using NetLib;
using System.Collections.Generic;

namespace GameLogic
{
    public class AWS
    {
        /// <summary>
        /// The web service's address when a setting names one (the client's ServerSettings resource):
        /// it stands in for every environment's host.
        /// </summary>
        public static string serviceUrl;

        public static string CreateUrl(Env env, string path)
        {
            string url = null;
            // An Env value with no case here leaves url null, and appending to null yields just
            // the path itself.
            switch(env)
            {
                case Env.Dev:
                    url = "https://api-dev.example/dev/";
                break;
                case Env.Beta:
                    url = "https://api-beta.example/beta/";
                break;
                case Env.QALotcheck1:
                    url = "https://api-lotcheck1.example/lotcheck1/";
                break;
                case Env.QALotcheck2:
                    url = "https://api-lotcheck2.example/lotcheck2/";
                break;
                case Env.Prod:
                    url = "https://api-prod.example/prod-1-57/";
                break;
            }

            // Checked after the switch, so a set serviceUrl wins for every environment.
            if (serviceUrl != null)
            {
                url = serviceUrl;
            }

            url += path;
            return url;
        }

        public static string awsAPIKeyName = "x-api-key";
        /// <summary>
        /// The key entry takes awsAPIKeyName's value at initialization; changing that name later
        /// does not rename this entry.
        /// </summary>
        public static Dictionary<string, string> defaultHeaders = new Dictionary<string, string>
        {
            { "Content-Type", "application/json" },
            { awsAPIKeyName, "YOUR_API_KEY" },
        };

        // The matchmaker's paths
        public static string getMatch = "/getmatch";
        public static string cancelMatch = "/cancelmatch";
    }
}
