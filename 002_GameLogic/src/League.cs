/*
 * Lists league tiers. Placement is -1, so Bronze through Obsidian take 0 to 4.
 */
using System;
 
namespace GameLogic
{
    public class League
    {
        public enum Type { Placement = -1, Bronze, Silver, Gold, Platinum, Obsidian };
    }
}
