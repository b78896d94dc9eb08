/*
 * Three live video target kinds numbered from 1, so the default value of zero matches none.
 */
using System.Text.Json;

namespace ZENTATIA_MANAGEMENT.Forms
{
    internal enum VideoLiveTargetKind { StreamingVideoServiceDatabaseChat = 1, LiveSosialMediaLain = 2, BagikanLiveKeGrupWa = 3 }
}
