using System;
namespace VariantWeaver;

/// <summary>
/// What a client shows for an enabled NPC: its name and title, and whether talking to it starts a conversation.
/// </summary>
[Serializable] public sealed class NpcConversation { public string id = "", name = "", title = ""; public bool talk; }
