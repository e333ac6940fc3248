/*
 * String keys for realtime certificate notifications: installed or failed.
 */
namespace SyriVia.Services.Certificates;

public static class CertificateRealtimeNotificationTypes
{
    public const string Installed = "installed";
    public const string Failed = "failed";
}
