/*
 * Exposes one fixed group chat address as a read-only property.
 */
namespace ZENTATIA_MANAGEMENT.ProgramServis;

public static class WaForumCollections
{
    public static string GroupChatUrl => "https://komunitas-servis.example";
}
