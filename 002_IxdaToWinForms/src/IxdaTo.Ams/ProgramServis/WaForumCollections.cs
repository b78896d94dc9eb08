namespace ZALDELIA.ProgramServis;

public static class WaForumCollections
{
    public static string GroupChatUrl => "https://komunitas-servis.example";
}
