/*
 * Reports every attempt to save a contact as failed; inputs are ignored.
 */
namespace ZENTATIA_MANAGEMENT.ProgramServis;

public static class WhatsAppConsumerContact
{
    public static bool TryEnsureSaved(string noWa, string nama, string? merk = null, string? type = null) => false;
}
