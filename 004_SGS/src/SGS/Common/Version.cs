/*
 * Holds a major.minor version pair. It converts the pair to and from a packed integer id and a
 * dotted string.
 */
using System;
using System.Globalization;

namespace Obrinex.SGS.Common
{
    /// <summary>
    ///   Two-byte version (major.minor) as reported by the device handshake.
    /// </summary>
    [Serializable]
    public class Version
    {
        public Version(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        /// <summary>
        ///   Version from its id (major * 256 + minor).
        /// </summary>
        public Version(int id) : this((id >> 8) & 0xff, id & 0xff)
        {
        }

        /// <summary>
        ///   Version from a "major.minor" string.
        /// </summary>
        public Version(string version)
        {
            // Null or blank input leaves one empty part, which fails to parse. Parts after the
            // second are ignored, so "1.2.3" gives 1.2.
            var parts = (version ?? string.Empty).Trim().Split('.');
            int major, minor = 0;

            // A missing minor stays 0, so "5" gives 5.0. Any part that fails to parse resets both
            // numbers to 0.
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out major) ||
                (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minor))) {
                major = 0;
                minor = 0;
            }

            Major = major;
            Minor = minor;
        }

        public int Major { get; }

        public int Minor { get; }

        /// <summary>
        /// Packs the pair the way the id constructor unpacks it: 2.3 gives (2 &lt;&lt; 8) | 3 =
        /// 515.
        /// </summary>
        public int Id {
            get { return (Major << 8) | Minor; }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", Major, Minor);
        }
    }
}
