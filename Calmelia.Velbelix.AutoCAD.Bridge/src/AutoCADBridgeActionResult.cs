/*
 * Immutable outcome of one bridge action: a success carries a message and a failure carries an
 * error. The unused text is always an empty string and never null, so the protocol can serialize
 * both fields without checks.
 */
namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    internal sealed class AutoCADBridgeActionResult
    {
        public bool Ok { get; private set; }
        public string Message { get; private set; }
        public string Error { get; private set; }

        private AutoCADBridgeActionResult(bool ok, string message, string error)
        {
            Ok = ok;
            Message = message ?? string.Empty;
            Error = error ?? string.Empty;
        }

        public static AutoCADBridgeActionResult Success(string message)
        {
            return new AutoCADBridgeActionResult(true, message, string.Empty);
        }

        public static AutoCADBridgeActionResult Failure(string error)
        {
            return new AutoCADBridgeActionResult(false, string.Empty, error);
        }
    }
}
