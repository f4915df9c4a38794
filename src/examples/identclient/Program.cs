// Example: identify a sample with the installed ident module (/usr/bin/identserver) and the first connected spectrometer.
// Usage: identclient [PORT]
using System;
using System.Linq;
using Obrinex.AnalysisModule.Remoting;
using Obrinex.Common.Remoting;
using Obrinex.SGS;

namespace Obrinex.Examples.IdentClient
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : DefaultServerConfigurations.IdentModuleConfig.Port;
            var connector = new IdentModuleConnector(new GrpcClientConfiguration { Port = port });
            connector.ErrorReceived += (s, e) => Console.Error.WriteLine("{0}: {1}", connector.State.Header, connector.State.Message);

            DeviceList.Init();
            var device = DeviceList.Get().Values.FirstOrDefault();
            if (device == null)
            {
                Console.Error.WriteLine("No spectrometer connected.");
                return 1;
            }

            try
            {
                device.Open();
                connector.Start();
                connector.RegisterDevice(device);
                connector.LoadModelClassData();
                if (!connector.HasModelData)
                {
                    Console.Error.WriteLine("Device {0} has no access to any model class. {1}", device.Info.SerialNumber, connector.State.Message);
                    return 1;
                }

                var model_class = connector.ModelClasses.First();
                connector.UpdateAuthentificationSet(model_class);

                Console.WriteLine("Measuring the sample ({0}) ...", model_class.Name);
                var sample = device.Single();
                if (!sample.HasReference || !sample.HasDarkIntensity)
                {
                    Console.Error.WriteLine("Spectrometer {0} has no reference and dark intensity: calibrate it first.", device.Info.SerialNumber);
                    return 1;
                }
                connector.Analyse(sample);

                var result = connector.Result;
                Console.WriteLine("Model:      {0} ({1})", result.IdentifierName, result.AnalysisMethodVersion);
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
    }
}
