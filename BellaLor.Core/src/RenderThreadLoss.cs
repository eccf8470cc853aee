using System;

namespace BellaLor.Core
{
    /// <summary>
    /// 0x88980406: the render thread failed (UCEERR_RENDERTHREADFAILURE), typically
    /// because the graphics device it was working on has gone away.
    /// </summary>
    public static class RenderThreadLoss
    {
        /// <summary>
        /// The HRESULT is held as a signed int because that is how COMException.HResult reports it.
        /// </summary>
        private const int RenderThreadFailure = unchecked((int)0x88980406);

        /// <summary>How far down an exception's inner chain to look for the COM error.</summary>
        private const int HowDeepToLook = 8;

        /// <summary>
        /// How many render thread failures are survived in one session outside the
        /// grace window.
        /// </summary>
        internal const int AllowedPerSession = 10;

        /// <summary>
        /// How many are survived inside the grace window after a display driver install,
        /// counted separately from <see cref="AllowedPerSession"/>.
        /// </summary>
        internal const int AllowedInGrace = 100;

        /// <summary>
        /// These counters are static and never reset outside tests, so they last for the whole
        /// process; they are not made thread-safe.
        /// </summary>
        private static int _handledThisSession;
        private static int _handledInGrace;
        private static long? _displayInstallAt;

        /// <summary>Whether the setup class is the display adapter class.</summary>
        public static bool IsDisplayClass(string setupClass) =>
            string.Equals(setupClass?.Trim(), "Display", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each display install restarts the grace window but leaves the grace count as it is.
        /// </summary>
        public static void NoteDisplayInstall() => _displayInstallAt = Clock();

        /// <summary>Whether the remaining attempts are the grace pool's to spend.</summary>
        public static bool InGrace
        {
            get
            {
                if (_displayInstallAt is not { } at)
                    return false;
                // A clock reading before the install time means no grace.
                long elapsed = Clock() - at;
                // With a ten-minute window, a failure 9 minutes after a display install is charged
                // to the grace pool and one at 11 minutes to the session pool.
                return elapsed >= 0 && elapsed <= (long)GraceAfterDisplayInstall.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Reads the clock through a seam so the grace window is testable.
        /// </summary>
        internal static System.Func<long> Clock { get; set; } = () => Environment.TickCount64;

        /// <summary>How long after a display install a render thread failure is granted the grace pool.</summary>
        internal static readonly TimeSpan GraceAfterDisplayInstall = TimeSpan.FromMinutes(10);

        public static bool IsRenderThreadLoss(Exception exception)
        {
            var current = exception;
            // Only the first eight exceptions in the inner chain are checked, so a loss buried
            // deeper is not recognised.
            for (var depth = 0; current is not null && depth < HowDeepToLook; current = current.InnerException, depth++)
            {
                if (current is System.Runtime.InteropServices.COMException com
                    && com.HResult == RenderThreadFailure)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts this one and says whether to carry on: within the limit of the pool
        /// it is charged to means the loss was handled.
        /// </summary>
        public static bool ShouldCarryOn(Exception exception)
        {
            if (!IsRenderThreadLoss(exception))
                return false;

            if (InGrace)
            {
                _handledInGrace++;
                // The counter goes up before the check, so the 100th failure in grace is still
                // survived and the 101st is not.
                return _handledInGrace <= AllowedInGrace;
            }

            _handledThisSession++;
            // The 10th failure outside grace is survived and the 11th ends the run.
            return _handledThisSession <= AllowedPerSession;
        }

        public static int SurvivedThisSession => _handledThisSession;
        public static int SurvivedInGrace => _handledInGrace;

        internal static void ResetForTests()
        {
            _handledThisSession = 0;
            _handledInGrace = 0;
            _displayInstallAt = null;
            Clock = () => Environment.TickCount64;
        }
    }
}
