/*
 * A GameSparks device authentication request that carries a Discord user id as its device id and
 * "discord" as its device OS.
 */
using GameSparks.Api.Requests;
using System.Collections.Generic;

namespace BradeVik.KillerQueenX
{
	public class DiscordAuthentication : DeviceAuthenticationRequest
	{
		public DiscordAuthentication SetId(string discordUserId) {
			Dictionary<string, object> jsonData = (Dictionary<string, object>)JSONData;
			// Each key is removed before it is added, because Dictionary.Add throws if the key is
			// already present.
			jsonData.Remove("deviceId");
			jsonData.Add("deviceId", discordUserId);

			jsonData.Remove("deviceOS");
			jsonData.Add("deviceOS", "discord");

			return this;
		}
	}
}
