using System;

namespace com.obrefen.mivatia.beautywall.core.Model {
    /// <summary>
    /// What the UpdateAt file says of the next update, against the version a part is at.
    /// </summary>
    public class UpdateInfo {
        /// <summary>The update folder's name in the main folder.</summary>
        public String UpdateFolder { get; set; }

        /// <summary>The Unix time (seconds) after which the app update may run.</summary>
        public long UpdateAtEpoch { get; set; }

        /// <summary>Whether the update brings a newer version than the info file's.</summary>
        public bool IsNewer { get; set; }
    }
}
