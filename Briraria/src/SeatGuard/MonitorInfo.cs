/*
 * Immutable result of MonitorCheck.Detect: a display count, whether that count could be
 * established, and derived properties for the caller.
 */
using Briraria.Host.Contracts;

namespace SeatGuard
{
    internal readonly struct MonitorInfo
    {
        public int Count { get; init; }

        public bool IsKnown { get; init; }

        /// <summary>
        /// The default value (Count 0, IsKnown false) needs attention; a known count of 1 does not,
        /// and a known count of 2 does.
        /// </summary>
        public bool NeedsAttention
        {
            get
            {
                return !IsKnown || Count > 1;
            }
        }

        /// <summary>
        /// Gives the extra-display text for any known count, including 1, so it pairs with
        /// NeedsAttention.
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (!IsKnown)
                {
                    return StudentFault.DisplayUnknown;
                }

                return StudentFault.DisplayExtra;
            }
        }
    }
}
