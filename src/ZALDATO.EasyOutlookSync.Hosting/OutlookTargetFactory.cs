/*
 * Chooses the Outlook endpoint from the profile's provider setting. Classic profiles get a COM
 * endpoint, which receives the appointment user only when appointments are supported, and
 * Microsoft 365 profiles get a Graph endpoint. Any other value throws ProfileException.
 */
using ZALDATO.EasyOutlookSync.Contracts;
using ZALDATO.EasyOutlookSync.Outlook.Com;
using ZALDATO.EasyOutlookSync.Outlook.Graph;

namespace ZALDATO.EasyOutlookSync.Hosting;

public static class OutlookTargetFactory
{
    public static IOutlookEndpoint Create(SyncProfile profile) => profile.Outlook.Provider switch
    {
        OutlookProvider.Classic => new OutlookComEndpoint(profile.Outlook, profile.SupportsAppointments ? profile.AppointmentUser : null, profile.EditContactTitle, profile.SupportsAppointments, profile.Product),
        OutlookProvider.Microsoft365 => new GraphOutlookEndpoint(profile.Outlook.Graph, profile.Product, profile.EditContactTitle),
        _ => throw new ProfileException("Die Outlook-Verbindungsart wird nicht unterstützt.")
    };
}
