/*
 * Maps a USB vendor and product id pair to an array of product names. The first switch picks a
 * table by vendor, and the second looks up the product within that table. An unknown vendor or
 * product gives a one-element array with the localized text "Unknown", so callers never receive
 * null or an empty array. GetProductNameGroup joins the array into one display string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Obrinex.Unix;

namespace Obrinex.SGS
{
    public static class ProductInfo
    {
        /// <summary>
        /// Return product name for a specific combination of vendor and product ID.
        /// </summary>
        /// <param name="vendor_id">USB vendor ID</param>
        /// <param name="product_id">USB product ID</param>
        /// <returns>Array of product names</returns>
        public static string[] GetProductNames(uint vendor_id, uint product_id)
        {
            // Every branch assigns an array, so the null starting value is never returned.
            string[] names = null;

            switch (vendor_id) {
                case VendorId.FTDI:
                    names = GetFtdiProductNames(product_id);
                    break;

                case VendorId.OBRINEX:
                    names = GetObrinexProductNames(product_id);
                    break;

                default:
                    names = UnknownProductName;
                    break;
            }

            return names;
        }

        /// <summary>
        /// Return product name of a specific device, e.g. "SGS1900 TYPE A | ApoIdent" or 
        /// separate product names with special characters, for example, '*' or '|'.
        /// </summary>
        /// <param name="vendor_id">USB vendor ID</param>
        /// <param name="product_id">USB product ID</param>
        /// <param name="separator">Separator character</param>
        public static string GetProductNameGroup(uint vendor_id, uint product_id, char separator = '|') {
            // The separator is padded with spaces. For example, the four names of product 0x9C70
            // come back as one string with " | " between each pair, and an unknown id gives just
            // the localized "Unknown".
            return string.Join($" {separator} ", GetProductNames(vendor_id, product_id));
        }

        private static string[] GetFtdiProductNames(uint product_id)
        {
            string[] names = null;

            switch (product_id) {
                // The only product id in these tables that maps to more than one name.
                case 0x9C70: 
                    names = new string[] { "SGS1900 TYPE A", "SGS1900 TYP D", "FinderSD", "Apo-Ident" };
                    break;

                case 0x9C72:
                    names = new string[] { "SGS1900 TYPE B" };
                    break;

                case 0x9C73:
                    names = new string[] { "SGS1900 TYPE C" };
                    break;

                default: 
                    names = UnknownProductName;
                    break;
            }

            return names;
        }

        private static string[] GetObrinexProductNames(uint product_id)
        {
            string[] names = null;

            switch (product_id) {
                // The keys match the ProductId constants 0 to 47, 0x0100 and 0x0101.
                case 0x0000: 
                    names = new string[] { "InnoNIR+" };
                    break;

                case 0x0001: 
                    names = new string[] { "Calibration Device" }; 
                    break;

                case 0x0027:
                    names = new string[] { "ApoIdent 2 (SGS1900)" };
                    break;

                case 0x0028:
                    names = new string[] { "ES20 OEM" };
                    break;

                case 0x0029:
                    names = new string[] { "ApoIdent 2.x (ES20)" };
                    break;

                case 0x002A:
                    names = new string[] { "ES20 Sensor Finder 2" };
                    break;

                case 0x002B:
                    names = new string[] { "Finder 2 USB Device" };
                    break;

                case 0x002C:
                    names = new string[] { "PPF2 Finder 2 (Sensor Controller)" };
                    break;

                case 0x002D:
                    names = new string[] { "ES22 Sensor Finder 2" };
                    break;

                case 0x002E:
                    names = new string[] { "ES22 Sensor ApoIdent 2.1" };
                    break;

                case 0x002F:
                    names = new string[] { "ES22 Sensor FinderX" };
                    break;

                case 0x0100:
                    names = new string[] { "ES20 USB DFU Bootloader" };
                    break;

                case 0x0101:
                    names = new string[] { "Finder 2 Bootloader" };
                    break;

                default: 
                    names = UnknownProductName;
                    break;
            }

            return names;
        }

        /// <summary>
        /// Builds a new array on each call, so a caller that changes the returned array does not
        /// affect later lookups, and the text is localized at call time.
        /// </summary>
        private static string[] UnknownProductName { get => new string[] { Catalog.GetString("Unknown") }; }
    }
}
