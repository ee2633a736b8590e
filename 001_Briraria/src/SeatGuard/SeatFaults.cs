using Briraria.Host.Contracts;

namespace SeatGuard
{
    /// <summary>
    /// Thin pass-through to Briraria.Host.Contracts, so seat fault texts and the seat note are read and
    /// written in one place.
    /// </summary>
    internal static class SeatFaults
    {
        public static string ClipboardBreach
        {
            get
            {
                string fault = StudentFault.BreachClipboard;
                return fault;
            }
        }

        public static string SwitchBreach
        {
            get
            {
                string fault = global::Briraria.Host.Contracts.StudentFault.BreachSwitch;
                return fault;
            }
        }

        /// <summary>
        /// The note is passed on unchanged, null included.
        /// </summary>
        public static void Note(string? note)
        {
            global::Briraria.Host.Contracts.SeatNote.Note(note);
        }

        public static void ClearNote()
        {
            global::Briraria.Host.Contracts.SeatNote.Clear();
        }

        public static string? CurrentNote
        {
            get
            {
                return global::Briraria.Host.Contracts.SeatNote.Current;
            }
        }
    }
}
