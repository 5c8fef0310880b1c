// STAND-IN: not part of KINETIC. The licence API routes LicenceManager.cs calls. This stand-in
// holds no licences and no signing key: every request is refused with the {code, error} shape the
// client maps, and no entitlement token is ever issued.
using System.Collections.Generic;
using System.Net;

namespace KineticServices
{
    public sealed partial class ServicesHost
    {
        partial void RegisterLicenceRoutes()
        {
            Map("POST", "/v1/licence/activate", ctx =>
            {
                var body = ReadJsonObject(ctx);
                if (string.IsNullOrEmpty(LicenceField(body, "licence_key")))
                    LicenceRefuse(ctx, 400, "INVALID_FORMAT", "A licence key is required.");
                else
                    LicenceRefuse(ctx, 404, "LICENCE_NOT_FOUND", "No licence matches this key.");
            });
            Map("POST", "/v1/licence/activate-account", ctx =>
            {
                ReadJsonObject(ctx);
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer "))
                    LicenceRefuse(ctx, 401, "LOGIN_REQUIRED", "Sign in first.");
                else
                    LicenceRefuse(ctx, 404, "NO_LICENCE_FOR_ACCOUNT", "No licence is linked to this account.");
            });
            // With no activations held, no device is ever activated: verify and deactivate both
            // answer that, which the client treats as a definite denial.
            Map("POST", "/v1/licence/verify", ctx =>
            {
                ReadJsonObject(ctx);
                LicenceRefuse(ctx, 404, "DEVICE_NOT_ACTIVATED", "This device has no activation for this licence.");
            });
            Map("POST", "/v1/licence/deactivate", ctx =>
            {
                ReadJsonObject(ctx);
                LicenceRefuse(ctx, 404, "DEVICE_NOT_ACTIVATED", "This device has no activation to free.");
            });
        }

        private static string LicenceField(Dictionary<string, object> body, string name)
        {
            object v;
            return body.TryGetValue(name, out v) && v != null ? v.ToString() : "";
        }

        private static void LicenceRefuse(HttpListenerContext ctx, int status, string code, string error)
        {
            WriteJson(ctx, status, new Dictionary<string, object> { { "code", code }, { "error", error } });
        }
    }
}
