/*
 * Holds a static list of named service regions with their endpoint host names, filled once by the
 * static constructor.
 */
using System.Collections.Generic;

namespace GameLogic.Utility
{
	public class RegionEndpoint
	{
		public string name;
		public string region;
		public string endpoint;
	}

	public static class RegionEndpoints
	{
		/// <summary>
		/// Public and mutable, so a change made through this field or through the list GetEndpoints
		/// returns affects every caller, since both refer to the same list.
		/// </summary>
		public static List<RegionEndpoint> endpoints;
		
		static RegionEndpoints() {
			endpoints = new List<RegionEndpoint>();
			AddEndpoint("US East (Ohio)", "us-east-2", "gamelift.us-east-2.amazonaws.com");
			AddEndpoint("US West (N. California)", "us-west-1", "gamelift.us-west-1.amazonaws.com");
			AddEndpoint("Canada (Central)", "ca-central-1", "gamelift.ca-central-1.amazonaws.com");
			AddEndpoint("EU (London)", "eu-west-2", "gamelift.eu-west-2.amazonaws.com");
			AddEndpoint("EU (Frankfurt)", "eu-central-1", "gamelift.eu-central-1.amazonaws.com");
			AddEndpoint("Asia Pacific (Sydney)", "ap-southeast-2", "gamelift.ap-southeast-2.amazonaws.com");
			AddEndpoint("South America (Sao Paulo)", "sa-east-1", "gamelift.sa-east-1.amazonaws.com");
		}
		
		public static List<RegionEndpoint> GetEndpoints() {
			return endpoints;
		}
		
		private static void AddEndpoint(string name, string region, string endpoint) {
			// Each call appends, so a repeated region would appear twice in the list.
			endpoints.Add(new RegionEndpoint() { name = name, region = region, endpoint = endpoint});
		}
	}
}
