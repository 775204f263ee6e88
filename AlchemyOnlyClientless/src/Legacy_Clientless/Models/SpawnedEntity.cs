/*
 * An object the agent spawned near the character: a player, NPC, monster or item on the ground.
 */
using Legacy_Clientless.GameData;

namespace Legacy_Clientless.Models
{
    public enum EntityType { Player, Npc, Monster, Drop }

    public class SpawnedEntity
    {
        public uint UniqueId { get; set; }
        public uint RefObjId { get; set; }
        public EntityType Type { get; set; }
        /// <summary>
        /// The reference record's name; null without game data.
        /// </summary>
        public string? Name { get; set; }
        public string TypeLabel => Type.ToString();
        public EntityPosition Position { get; set; } = new();
        /// <summary>
        /// The item or character record of RefObjId; null without game data.
        /// </summary>
        public RefObjCommon? Record { get; set; }
    }

    /// <summary>
    /// A region and the local position in it. World coordinates combine the region's low byte
    /// (X) or high byte (Y) with the local position divided by ten; region 0 maps to 0,0.
    /// </summary>
    public class EntityPosition
    {
        public ushort RegionId { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float WorldX => RegionId == 0 ? 0f : ((RegionId & 0xFF) - 135) * 192f + X / 10f;
        public float WorldY => RegionId == 0 ? 0f : ((RegionId >> 8) - 92) * 192f + Y / 10f;
    }
}
