/*
 * What the client logs in with and what the gateway and agent tell it on the way: the account,
 * the login states, the server and character lists, and chat.
 */
namespace Legacy_Clientless.Models
{
    public class Account
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>
        /// The PIN sent when the gateway asks for one; empty means none.
        /// </summary>
        public string SecondaryPassword { get; set; } = string.Empty;
        /// <summary>
        /// The server to log into; empty takes the first of the list.
        /// </summary>
        public string ServerName { get; set; } = string.Empty;
        /// <summary>
        /// The character to select; empty takes the first of the list.
        /// </summary>
        public string CharacterName { get; set; } = string.Empty;
        /// <summary>
        /// When set, the client picks the server and character by itself.
        /// </summary>
        public bool AutoLogin { get; set; }
    }

    /// <summary>
    /// The login steps in the order the client passes them.
    /// </summary>
    public enum ClientState
    {
        Disconnected,
        Connecting,
        GatewayConnected,
        Handshaking,
        Identified,
        WaitVersion,
        PatchListReceived,
        ServerListReceived,
        LoggedIn,
        ConnectingToAgent,
        AgentConnected,
        AgentAuthenticated,
        CharacterListReceived,
        CharacterSelecting,
        InGame
    }

    public class ServerInfo
    {
        public ushort Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool IsOnline { get; set; }
        /// <summary>
        /// Players online and capacity, as "current/capacity".
        /// </summary>
        public string Status { get; set; } = string.Empty;
    }

    public class CharacterListEntry
    {
        public uint RefObjId { get; set; }
        public string Name { get; set; } = string.Empty;
        public byte Level { get; set; }
    }

    /// <summary>
    /// The game's chat type values.
    /// </summary>
    public enum ChatType : byte
    {
        All = 1,
        Private = 2,
        Party = 4,
        Guild = 5,
        Global = 6,
        Notice = 7,
        Stall = 9,
        Union = 11,
        Academy = 16
    }

    public class ChatMessage
    {
        public DateTime Timestamp { get; set; }
        public ChatType Type { get; set; }
        public string Sender { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }
}
