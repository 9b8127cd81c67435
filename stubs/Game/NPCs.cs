// Stand-in for the game's characters (Il2CppScheduleOne.NPCs): the ones the host program adds.
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs;

public class NPC
{
    public string ID { get; set; }
    public string FullName { get; set; }
    public Sprite MugshotSprite { get; set; }
}

public static class NPCManager
{
    public static readonly List<NPC> All = new();

    public static NPC GetNPC(string id) => All.Find(n => n.ID == id);
}
