/*
 * Holds the finder configuration: motor parameter pairs, dimmer, sleep timeout, temperature
 * control values, version bytes with their overrides and the sample holder type, and stores it as
 * XML through XmlSerializer. Read deserializes a file. If that fails because a number in the file
 * cannot be parsed, it rewrites each numeric text node "a" or "a.b" into the whole number a*10
 * (+b), parses again and divides TemperatureControlTarget by 10. Write creates or overwrites the
 * file, and CreateTemplate fills a configuration with fixed values and passes it to Write.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;

namespace Obrinex.SGS.Benchtop.FinderSetup
{
    /// <summary>
    /// One motor setting, made of the address it applies to and the byte value to put there.
    /// </summary>
    [Serializable]
    public class MotorParameter
    {
        public byte OTPAddress { get; set; }
        public byte Value { get; set; }

        public MotorParameter()
        {
        }

        public MotorParameter(byte otp_address, byte val)
        {
            OTPAddress = otp_address;
            Value = val;
        }

        /// <summary>
        /// Returns the address first and the value second, so MotorParameter(3, 172) gives { 3, 172
        /// }.
        /// </summary>
        public byte[] ToArray()
        {
            return new[] { this.OTPAddress, this.Value };
        }
    }

    [Serializable]
    public class FinderConfig
    {
        public List<MotorParameter> MotorParameters{ get; set; }

        public byte Dimmer { get; set; }

        public uint SleepTimeout { get; set; }

        public byte TemperatureControlVersion { get; set; }

        public byte TemperatureControlValue { get; set; }

        public double TemperatureControlTarget { get; set; }

        public List<byte> VersionBytes { get; set; }

        public List<byte> VersionByteOverrides { get; set; }

        public SampleHolderType SampleHolderType { get; set; }
        public FinderConfig()
        {
        }

        /// <summary>
        /// Reads the file with a plain deserialize first. The rewrite-and-retry path runs only when
        /// XmlSerializer wraps a FormatException in its InvalidOperationException, and every other
        /// error reaches the caller.
        /// </summary>
        public static FinderConfig Read(string file_path)
        {
            try
            {
                using (Stream s = new FileStream(file_path, FileMode.Open, FileAccess.Read))
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(FinderConfig));
                    // The null check below turns a null result into an exception, so callers never
                    // receive null from this path.
                    FinderConfig deserialized_finder_config = (FinderConfig)xmlSerializer.Deserialize(s)!;

                    if (deserialized_finder_config == null)
                    {
                        throw new Exception(Obrinex.Unix.Catalog.GetString("Error while deserialization."));
                    }

                    return deserialized_finder_config;
                }
            }
            catch (InvalidOperationException ex) when (ex.InnerException is FormatException)
            {
                // Backwards compatibility for decimal numbers in XML file (values must be multiplied by 10 to recover original numbers)
                var xmlText = File.ReadAllText(file_path);

                // Matches every text node made of digits, optionally followed by dots and more
                // digits, such as ">55.5<" or ">107<".
                var matches = Regex.Matches(xmlText, @">[0-9]+\.*[0-9]*<");

                // Replaces the matches from last to first, because each replacement can change the
                // text length, and that would shift the Index of any match still to be handled
                // that lies further on.
                for (int i = matches.Count - 1; i >= 0; i--)
                {
                    var m = matches[i];
                    double newValue;

                    // Removes the angle brackets and splits at the dot, so ">55.5<" becomes {
                    // "55", "5" }.
                    string[] tmp = m.ToString().Replace("<", "").Replace(">", "").Split('.');
                    // A whole number is scaled by ten, so "12" becomes 120.
                    if (tmp.Length == 1)
                    {
                        newValue = double.Parse(tmp[0]) * 10.0;
                    }
                    else if (tmp.Length == 2 && tmp[1].Length == 1)
                    {
                        // A single fractional digit is folded in as the last digit, so "55.5"
                        // becomes 550 + 5 = 555.
                        newValue = double.Parse(tmp[0]) * 10.0 + double.Parse(tmp[1]);
                    }
                    else
                    {
                        // Reached for two or more fractional digits ("1.25"), for a trailing dot
                        // ("3.", which leaves an empty second part) and for more than one dot. In
                        // each case the method throws and does not return a configuration.
                        throw new NotSupportedException("Bugfixing for decimal numbers with more than one digits after decimal separator is not supported.");
                    }

                    // Puts the scaled value, with no decimals, in place of the match at the same
                    // position, keeping the brackets so the XML structure stays intact.
                    xmlText = xmlText.Remove(m.Index, m.Length).Insert(m.Index, ">" + newValue.ToString("f0") + "<");
                }

                XmlSerializer xmlSerializer = new XmlSerializer(typeof(FinderConfig));
                FinderConfig deserialized_finder_config = (FinderConfig)xmlSerializer.Deserialize(new StringReader(xmlText))!;
                // Undoes the scaling for the target alone, so the template value 55.5, stored as
                // 555, comes back as 55.5.
                deserialized_finder_config.TemperatureControlTarget = deserialized_finder_config.TemperatureControlTarget / 10.0;

                if (deserialized_finder_config == null)
                {
                    throw new Exception(Obrinex.Unix.Catalog.GetString("Error while deserialization."));
                }

                return deserialized_finder_config;
            }
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so the previous content is replaced
        /// completely.
        /// </summary>
        public static void Write(FinderConfig finder_config, string file_path)
        {
            using (Stream s = new FileStream(file_path, FileMode.Create))
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(FinderConfig));
                xmlSerializer.Serialize(s, finder_config);
            }
        }

        /// <summary>
        /// Writes a starting configuration to file_path. SampleHolderType is not assigned and is
        /// written with the enum's default value.
        /// </summary>
        public static void CreateTemplate(string file_path)
        {
            var finder_config = new FinderConfig();
            finder_config.MotorParameters =new List<MotorParameter>()
            {
                new MotorParameter(3, 172),
                new MotorParameter(4, 1),
                new MotorParameter(5, 1),
                new MotorParameter(7, 12)
            };
            finder_config.Dimmer = 107;
            finder_config.SleepTimeout = 0;
            finder_config.TemperatureControlVersion = 1;
            finder_config.TemperatureControlValue = 140;
            finder_config.TemperatureControlTarget = 55.5;
            finder_config.VersionBytes = new List<byte>() { 3, 7, 4, 5 };
            finder_config.VersionByteOverrides = new List<byte>() { 255, 255, 255, 255 };
            Write(finder_config, file_path);
        }
    }
}
