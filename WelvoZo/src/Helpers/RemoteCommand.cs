using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelvoZo.Helpers
{
    /// <summary>
    /// A command from the company's management dashboard (/remote &lt;id&gt; &lt;expiry&gt;
    /// &lt;signature&gt;). Problem tells whether it came from the portal.
    /// </summary>
    public sealed class RemoteCommand
    {
        public string Id;            // the portal's 19 digit request ID
        public string Expires;       // UTC, as the portal wrote it
        public string Signature;     // base64 P-256 over "PCAT-CMD-1|{device}|{id}|tuneup|{expires}"

        public const string Action = "tuneup";

        // The portal's P-256 public key.
        private static readonly byte[] PublicX = Convert.FromBase64String("JGqHIgMzPVZWMN4+kxVDBKB2BulmA+Cm0ygC2o7jzio=");
        private static readonly byte[] PublicY = Convert.FromBase64String("bdN7RBqRmQOUtztoRYpSDYFyTqETN+J7mfz/WvvqBxU=");

        /// <summary>The portal's action from the command line, or null when there is none.</summary>
        public static RemoteCommand FromCommandLine(string[] args)
        {
            var i = Array.IndexOf(args, "/remote");
            // Needs all three values after "/remote"; with fewer, or no switch at all, there is no
            // command.
            if (i < 0 || i + 3 >= args.Length) return null;
            return new RemoteCommand { Id = args[i + 1], Expires = args[i + 2], Signature = args[i + 3] };
        }

        /// <summary>
        /// Whether the portal may trigger this action now. Returns null when it may,
        /// or the reason why not: the request is signed, names this PC, names the
        /// action, and hasn't expired.
        /// </summary>
        public string Problem(string deviceId)
        {
            // A null Id is matched as empty, so it fails here instead of throwing.
            if (!Regex.IsMatch(Id ?? "", @"^\d{19}$")) return "the request ID isn't in the expected form";
            if (string.IsNullOrEmpty(deviceId)) return "this PC hasn't joined the company's list yet";
            // Only the exact form with a trailing Z parses; AdjustToUniversal keeps the result in
            // UTC so it compares like for like with UtcNow.
            if (!DateTime.TryParseExact(Expires, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expires))
                return "the expiry time isn't in the expected form (" + Expires + ")";
            // Only a time strictly after the expiry is refused; the expiry second itself still
            // passes.
            if (DateTime.UtcNow > expires) return "the request expired";

            try
            {
                using (var key = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = PublicX, Y = PublicY }
                }))
                {
                    // The signed text uses Expires exactly as given, not the parsed date, and
                    // includes this PC's ID, so one signature fits one device and one request.
                    var message = Encoding.UTF8.GetBytes(
                        "PCAT-CMD-1|" + deviceId + "|" + Id + "|" + Action + "|" + Expires);
                    if (!key.VerifyData(message, Convert.FromBase64String(Signature ?? ""), HashAlgorithmName.SHA256))
                        return "it isn't signed by PC Autotune for this PC";
                }
            }
            catch (FormatException)
            {
                // A signature that isn't valid base64 throws here and gets the same answer as a
                // wrong one.
                return "it isn't signed by PC Autotune for this PC";
            }
            // Null means every check passed.
            return null;
        }
    }
}
