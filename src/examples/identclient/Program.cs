// Example: identify a sample with the installed ident module (/usr/bin/identserver) and the first connected spectrometer.
// Usage: identclient [PORT]; it asks for the dark intensity (light path covered), the white reference and the sample.
using System;
using System.Linq;
using Obrinex.AnalysisModule.Remoting;
using Obrinex.Common.Remoting;
using Obrinex.SGS;
using Obrinex.Spectroscopy;

namespace Obrinex.Examples.IdentClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The port starts at the ident module's default and is replaced only by a valid single
            // argument. Two or more arguments, or one that is not an integer, print the usage and
            // exit with 1.
            int port = DefaultServerConfigurations.IdentModuleConfig.Port;
            if (args.Length > 1 || (args.Length == 1 && !int.TryParse(args[0], out port)))
            {
                Console.Error.WriteLine("Usage: identclient [PORT]");
                return 1;
            }
            var connector = new IdentModuleConnector(new GrpcClientConfiguration { Port = port });
            // The handler ignores the event arguments and prints the connector's current State
            // header and message.
            connector.ErrorReceived += (s, e) => Console.Error.WriteLine("{0}: {1}", connector.State.Header, connector.State.Message);

            DeviceList.Init();
            // This takes the first value in the dictionary's enumeration order; FirstOrDefault
            // gives null when no device is listed.
            var device = DeviceList.Get().Values.FirstOrDefault();
            if (device == null)
            {
                Console.Error.WriteLine("No spectrometer connected.");
                return 1;
            }

            // The finally block stops the connector and closes the device list on every exit,
            // including the early returns and any exception from Open.
            try
            {
                device.Open();
                connector.Start();
                // Start is not expected to throw when it cannot connect, so the result is checked
                // through IsConnected.
                if (!connector.IsConnected)
                {
                    // the connector's error handler has printed its State message
                    return 1;
                }
                connector.RegisterDevice(device);
                connector.LoadModelClassData();
                // This guard runs before ModelClasses.First(), which would throw on an empty
                // sequence.
                if (!connector.HasModelData)
                {
                    Console.Error.WriteLine("Device {0} has no access to any model class. {1}", device.Info.SerialNumber, connector.State.Message);
                    return 1;
                }

                var model_class = connector.ModelClasses.First();
                connector.UpdateAuthentificationSet(model_class);

                // dark intensity and reference first, then the sample: its absorbance against them
                Prompt("Cover the light path");
                var dark = device.Single();
                // The covered reading is reduced to the mean and sigma of its raw intensity.
                device.CurrentConfig.DarkIntensity = new DarkIntensity(dark.RawIntensity.YMean(), dark.RawIntensity.YSigma());
                Prompt("Place the white standard");
                device.CurrentConfig.ReferenceSpectrum = device.Single();
                Prompt(string.Format("Place the sample ({0})", model_class.Name));
                var sample = device.Single();
                device.SetAbsorbance(sample);
                connector.Analyse(sample);

                // Analyse returns nothing; its outcome is read afterwards from connector.Result.
                var result = connector.Result;
                Console.WriteLine("Model:      {0} ({1})", result.IdentifierName, result.AnalysisMethodVersion);
                // F3 rounds the rating to three decimals, so 0.87654 prints as 0.877.
                Console.WriteLine("Match:      {0}, rating {1:F3}", result.MatchId, result.MatchRating);
                Console.WriteLine("Identified: {0}", result.PositiveIdentified);
                return 0;
            }
            finally
            {
                connector.Stop();
                DeviceList.Close();
            }
        }

        /// <summary>
        /// Blocks until Enter (any line) is read from standard input.
        /// </summary>
        static void Prompt(string what)
        {
            Console.WriteLine("{0}, then press Enter.", what);
            Console.ReadLine();
        }
    }
}
