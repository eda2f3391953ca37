/*
 * Measures round-trip time to each server region in turn, with Unity pings driven by the caller's
 * frame updates. The constructor builds one entry per region from RegionEndpoints. Start resets
 * the entries, resolves host names and starts the first ping. Update must then be called every
 * frame until it returns true. After that, GetLatencyInfo holds one region and average pair for
 * each region that answered in time. Entries are pinged in list order, with only one ping
 * outstanding at a time.
 */
using MiteVik;
using GameLogic.Utility;
using GameLogic.WebService.Model;
using System;
using System.Collections.Generic;
using System.Net;
using UnityEngine;

namespace BradeVik.KillerQueenX.Utility
{
    public class PingUtility
    {
        /// <summary>
        /// Holds the results of the current run. Start clears this same list, so a reference
        /// returned by GetLatencyInfo is emptied when a new run starts.
        /// </summary>
        List<LatencyInfo> latencyInfo = new List<LatencyInfo>();
        List<PingEntry> pingEntries;
        /// <summary>
        /// Index of the entry after the one being pinged, because StartNextPing steps past each
        /// entry it takes.
        /// </summary>
        int nextPingEntry;
        bool running;

        /// <summary>
        /// Seconds a ping may stay unfinished before its region is given up, with no latency
        /// recorded for it.
        /// </summary>
        const float PingTimetout = 1;
        /// <summary>
        /// With one sample per region, the average equals that sample: a 48 ms reply gives totalRTT
        /// 48, rttCount 1 and averageRTT 48.
        /// </summary>
        const int NumberOfTimesToPing = 1;
        /// <summary>
        /// Zero retries means a failed ping moves straight on to the next region.
        /// </summary>
        const int NumberOfTimesToRetry = 0;

        Ping currentPing;
        float currentPingTime;

        public PingUtility()
        {
            pingEntries = new List<PingEntry>();
            // ServerSettings' regionPingAddress, where it is set, is pinged in place of every region's
            // host, which is then not looked up.
            string pingAddress = Resources.Load<ServerSettings>("ServerSettings").regionPingAddress;
            var endpoints = RegionEndpoints.GetEndpoints();
            foreach(var info in endpoints)
            {
                AddPingEntry(info.region, info.endpoint).ipAddress = pingAddress;
            }
        }

        Ping CreatePing(string ipAddress)
        {
            return new Ping(ipAddress);
        }

        public void Start()
        {
            currentPing = null;
            latencyInfo.Clear();

            foreach (PingEntry pingEntry in pingEntries)
            {
                pingEntry.totalRTT = 0;
                pingEntry.averageRTT = 0;
                pingEntry.rttCount = 0;
                pingEntry.retryCount = 0;
                // preprocess ips, some have dns names.  Converting them here keeps from screwing up the test timer
                if(StringExtensions.IsNullOrWhitespace(pingEntry.ipAddress))
                {
                    try
                    {
                        // Dns.GetHostEntry blocks the calling thread. A lookup that throws or
                        // returns no addresses leaves the address empty, and StartNextPing then
                        // skips that region.
                        IPHostEntry host = Dns.GetHostEntry(pingEntry.endpoint);
                        if (host.AddressList.Length > 0)
                        {
                            pingEntry.ipAddress = host.AddressList[0].ToString();
                        }

                    }
                    catch
                    {

                    }
                }

            }

            // If no entry has an address, no ping starts; running is still set, so the next Update
            // reports the run as finished.
            nextPingEntry = 0;
            StartNextPing();
            running = true;
        }

        // Returns true when ping is finished
        public bool Update()
        {
            // Returns true only on the call in which the run ends. Later calls, and calls made
            // before Start, return false because running is then false.
            bool done = false;

            if (running)
            {

                if (currentPing != null)
                {
                    if (currentPing.isDone)
                    {
                        // StartNextPing steps the index past the entry it takes, so the entry for
                        // the current ping sits one before it.
                        var pingEntry = pingEntries[nextPingEntry - 1];

                        // Good ping?
                        if (currentPing.time >= 0)
                        {
                            // A non-negative time counts as a reply and is added to the totals; a
                            // negative one takes the retry branch below.
                            pingEntry.retryCount = 0;

                            pingEntry.totalRTT += currentPing.time;
                            pingEntry.rttCount++;

                            // Test enough times?
                            if (pingEntry.rttCount >= NumberOfTimesToPing)
                            {
                                pingEntry.averageRTT = pingEntry.totalRTT / pingEntry.rttCount;

                                // Record latency info
                                latencyInfo.Add(new LatencyInfo(pingEntry.region, pingEntry.averageRTT));

                                // start next ping
                                StartNextPing();
                            }
                            else
                            {
                                // Ping again
                                currentPing = CreatePing(pingEntry.ipAddress);
                            }
                        }
                        else
                        {
                            // Failed hit, do we retry this ping?
                            if (pingEntry.retryCount < NumberOfTimesToRetry)
                            {
                                Debug.Log("Failed to retrieve ping for " + pingEntry.endpoint + ", retrying");
                                currentPing = CreatePing(pingEntry.ipAddress);
                                pingEntry.retryCount++;
                            }
                            else
                            {
                                Debug.Log("Failed to retrieve ping for " + pingEntry.endpoint + ". Moving on...");
                                StartNextPing();
                            }
                        }
                    }
                    else
                    {
                        // Timeout
                        currentPingTime += Time.deltaTime;
                        // Adds up the frame time since this ping began; StartNextPing puts it back
                        // to zero for each new ping.
                        if (currentPingTime >= PingTimetout)
                        {
                            StartNextPing();
                        }
                    }
                }

                // Reached when StartNextPing found no entry left with an address, which ends the
                // run.
                if (currentPing == null)
                {
                    running = false;
                    done = true;
                }
            }

            return done;
        }

        public List<LatencyInfo> GetLatencyInfo()
        {
            // Returns the live list, not a copy.
            return latencyInfo;
        }

        /// <summary>
        /// Drops the current ping, resets the timeout clock and walks forward to the next entry
        /// that has an address. Returns true when none is left and the run is over.
        /// </summary>
        bool StartNextPing()
        {
            currentPing = null;
            currentPingTime = 0;

            while (currentPing == null && nextPingEntry < pingEntries.Count)
            {
                var pingEntry = pingEntries[nextPingEntry++];

                // Skip pings we don't have an IP for
                if(!StringExtensions.IsNullOrWhitespace(pingEntry.ipAddress))
                {
                    currentPing = CreatePing(pingEntry.ipAddress);
                }
            }

            return currentPing == null;
        }

        /// <summary>
        /// Returns the new entry so the caller can fill in more fields, as the constructor does
        /// with the address.
        /// </summary>
        PingEntry AddPingEntry(string region, string endpoint)
        {
            PingEntry pingEntry = new PingEntry();
            pingEntry.region = region;
            pingEntry.endpoint = endpoint;

            pingEntries.Add(pingEntry);

            return pingEntry;
        }

        /// <summary>
        /// Per-region state: the fixed region and host, the address actually pinged, and the
        /// counters that Start resets for each run.
        /// </summary>
        class PingEntry
        {
            public string region;
            public string endpoint;
            public string ipAddress;

            public int averageRTT;
            public int totalRTT;
            public int rttCount;
            public int retryCount;
        };
    }
}
