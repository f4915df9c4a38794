/*
 * Runs the synchronous finder jobs on simulated SGS-NT spectrometers: recalibration, internal and
 * external references, sample acquisition and processing, and reference checks. Plug creates a
 * simulator with FinderOptics, attaches it to the shared UsbBus and records it. Open initialises
 * the device list if needed, then fetches, opens and prepares the device by serial. Tests steer
 * what the optics return by replacing Sample, either directly or from the finder's
 * WaitForExternal… events, so references and samples arrive in the order the finder asks for them.
 * Dispose closes the device list and then detaches every plugged simulator.
 */
using System;
using System.Collections.Generic;
using LibUsbDotNet;
using Obrinex.SGS;
using Obrinex.SGS.Benchtop;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Processing;
using Obrinex.Spectroscopy.ReferenceChecks;
using SgsSimulator;
using Xunit;

namespace Obrinex.Tests.Benchtop
{
    /// <summary>
    /// The benchtop jobs (recalibration, internal and external references, sample acquisition and processing,
    /// reference checks) through Finder and its relatives, on a simulated SGS-NT spectrometer with a finder.
    /// </summary>
    [Collection("UsbBus")]
    public class FinderTests : IDisposable
    {
        /// <summary>
        /// Product IDs handed to SgsNtUsbDevice.Create.
        /// </summary>
        const int CP2130_INNO_NIR = 0x00;
        const int STM32_FINDER_X = 0x2F;
        /// <summary>
        /// Reflectance of the external white reference; the solid-sample expectations divide by
        /// WHITE − BLACK.
        /// </summary>
        const double WHITE = 0.95;

        /// <summary>
        /// Every simulator attached by Plug, so that Dispose can detach each one.
        /// </summary>
        readonly List<SgsNtUsbDevice> plugged = new List<SgsNtUsbDevice>();

        /// <summary>
        /// Internal so that AsyncFinderTests can plug devices through an instance of this class.
        /// </summary>
        internal SgsNtUsbDevice Plug(int product_id, string serial, byte protocol_minor)
        {
            var sim = SgsNtUsbDevice.Create(product_id, serial, protocol_minor, true);
            // The optics are replaced before the simulator is attached, so the device answers from
            // FinderOptics from the start.
            sim.Firmware.Optics = new FinderOptics();
            UsbBus.Attach(sim);
            plugged.Add(sim);
            return sim;
        }

        internal static IDevice Open(string serial)
        {
            // Dispose closes the list after each test, so the next test initialises it again; the
            // check avoids a second Init within one test.
            if (!DeviceList.IsInitialized) {
                DeviceList.Init();
            }
            // Assert.NotNull makes the test fail here if no device with that serial is listed.
            var dev = DeviceList.Get()[serial];
            Assert.NotNull(dev);
            // Set before Open, so errors from the device reach the caller instead of being handled
            // internally; the Assert.Throws checks depend on this.
            dev.DisableInternalExceptionHandling = true;
            dev.Open();
            dev.LightSourceDelay = 0;   // the simulated lamp is stable at once
            return dev;
        }

        public void Dispose()
        {
            DeviceList.Close();
            foreach (var sim in plugged) {
                UsbBus.Detach(sim);
            }
        }

        // the operator places the black, then the white reference on the sample window when the finder asks for them
        static Finder CreateFinder(IDevice dev, SgsNtUsbDevice sim)
        {
            // With ReferenceWheelVersion.Auto, the wheel version is taken from the device; the
            // first test shows BariumSulfate for the CP2130 device.
            var finder = new Finder(dev, ReferenceWheelVersion.Auto, ExternalWhiteReferenceType.Titaniumdioxide, "tests");
            // Event handlers run in subscription order, so a handler added later by a test runs
            // after this one and its Sample wins.
            finder.WaitForExternalEmptyReference += () => sim.Firmware.Optics.Sample = l => FinderOptics.BLACK;
            finder.WaitForExternalWhiteReference += () => sim.Firmware.Optics.Sample = l => WHITE;
            return finder;
        }

        [Fact]
        public void RecalibrateReferenceAcquireAndProcess()
        {
            var sim = Plug(CP2130_INNO_NIR, "FN000011", 1);
            var dev = Open("FN000011");
            var finder = CreateFinder(dev, sim);
            Assert.Equal(ReferenceWheelVersion.BariumSulfate, finder.ReferenceWheelVersion);

            // Takes the internal references and then the external black and white, which are
            // supplied through the two events set up in CreateFinder.
            finder.Recalibrate(false);

            Assert.NotNull(finder.CurrentInternalDarkSpectrum);
            Assert.NotNull(finder.CurrentInternalWhiteSpectrum);
            Assert.NotNull(finder.CurrentInternalOxidSpectrum);
            Assert.NotNull(finder.CurrentExternalBlackSpectrum);
            Assert.NotNull(finder.CurrentExternalWhiteSpectrum);
            // No referencing is left pending after a successful recalibration; compare the failed
            // white reference in the swapped-references test.
            Assert.False(finder.ReferencingIsPending);

            sim.Firmware.Optics.Sample = l => 0.4;
            // false selects the solid path, as the ProcessedSolidSpecimen type shows; the
            // transflectance test passes true for a fluid.
            finder.Acquire(false);
            var processed = finder.Process(false);

            Assert.Equal(SpectrumType.ProcessedSolidSpecimen, processed.SpectrumType);
            Assert.Equal((0.4 - FinderOptics.BLACK) / (WHITE - FinderOptics.BLACK), processed.Reflectance.YMean(), 2);
        }
    
        [Fact]
        public void FinderXFixTwoGlassReferencesAndSample()
        {
            var sim = Plug(STM32_FINDER_X, "FX000017", 7);
            sim.Firmware.Optics.Gain = 2.0;
            var dev = Open("FX000017");
            // LightSourceWaitSpan of zero skips waiting for the lamp; ReferencingAverage 10 is the
            // number of averages used for the references.
            var finder = new StabilizedFinderX(dev, ReferenceWheelVersion.TitaniumDioxideZenithFinderX, "tests") {
                LightSourceWaitSpan = TimeSpan.Zero, ReferencingAverage = 10
            };

            // Init must come before the fix-two-glass references; the SD test shows Recalibrate
            // throwing without it.
            finder.Init();
            finder.AcquireFixTwoGlassReferences(true);
            Assert.NotNull(finder.BlackSpectrumPast);
            Assert.NotNull(finder.WhiteSpectrumPast);
            Assert.NotNull(finder.OxideSpectrumPast);

            sim.Firmware.Optics.Sample = l => 0.4;
            finder.Acquire(false);
            // The correction processor turns the acquired sample into a reflectance using the
            // fix-two-glass references taken above.
            var processed = finder.ProcessorForCorrection.Process(finder.CurrentSampleSpectrum);
            Assert.Equal(SpectrumType.ProcessedSolidSpecimen, processed.SpectrumType);
            Assert.Equal((0.4 - FinderOptics.BLACK) / (1.0 - FinderOptics.BLACK), processed.Reflectance.YMean(), 3);

            // a processed fluid spectrum of the Finder X passes its transformation to a Finder SD one unchanged
            processed.SpectrumType = SpectrumType.ProcessedFluidSpecimen;
            // No assertion follows, so the test only requires that this call does not throw on the
            // fluid spectrum.
            Obrinex.Spectroscopy.Processing.Transformations.FinderXFinderSDTransformer.ApplyTransformation(processed);
        }
    
        [Fact]
        public void FinderReferenceChecksFailOnSwappedReferences()
        {
            var sim = Plug(CP2130_INNO_NIR, "FN000012", 1);
            var dev = Open("FN000012");
            var finder = CreateFinder(dev, sim);
            // A bool? keeps "event never raised" (null) apart from a reported failure (false);
            // Assert.False fails on null.
            bool? finished = null;
            finder.ExternalCalibrationFinished += success => finished = success;

            // white left on the window for the black reference
            finder.WaitForExternalEmptyReference += () => sim.Firmware.Optics.Sample = l => WHITE;
            Assert.Throws<Finder.BlackReferenceException>(() => finder.Recalibrate(false));
            Assert.False(finished);
            // The rejected black spectrum is not kept.
            Assert.Null(finder.CurrentExternalBlackSpectrum);

            // black left on the window for the white reference
            finder = CreateFinder(dev, sim);
            finder.WaitForExternalWhiteReference += () => sim.Firmware.Optics.Sample = l => FinderOptics.BLACK;
            Assert.Throws<Finder.WhiteReferenceException>(() => finder.Recalibrate(false));
            // After the white reference fails, referencing remains pending.
            Assert.True(finder.ReferencingIsPending);
        }

        [Fact]
        public void ReferenceChecksResultsOfReferenceWheelReferences()
        {
            var sim = Plug(CP2130_INNO_NIR, "FN000013", 1);
            var dev = Open("FN000013");
            var finder = CreateFinder(dev, sim);
            finder.Recalibrate(false);

            // The checks use a processor that holds the internal white from the recalibration.
            var processor = new ReferenceWheelProcessor("tests") { InternalWhite = finder.CurrentInternalWhiteSpectrum };
            int failures = 0;
            // FailureMethod is called once for each failed check, which the count of four below
            // confirms.
            var checks = new ReferenceChecks(processor) { FailureMethod = () => failures++ };
            var white = finder.CurrentExternalWhiteSpectrum;
            var black = finder.CurrentExternalBlackSpectrum;

            // With false as the second argument, a check returns a result carrying Success and
            // Exception instead of throwing; the one-argument call at the end throws.
            Assert.True(checks.CheckStandardBlackReference(black, false).Success);
            Assert.True(checks.CheckStandardWhiteReference(white, false).Success);
            Assert.True(checks.CheckSampleInsertWhiteReference(white, false).Success);
            Assert.True(checks.CheckSampleSpinnerWhiteReference(white, false).Success);
            Assert.Equal(0, failures);

            // Swapping the references makes each check fail: the white's intensity mean lies above
            // the black threshold.
            var black_result = checks.CheckStandardBlackReference(white, false);
            Assert.False(black_result.Success);
            Assert.IsType<BlackReferenceException>(black_result.Exception);
            Assert.True(black_result.IntensityMean > black_result.IntensityMeanThreshold);
            Assert.False(checks.CheckStandardWhiteReference(black, false).Success);
            Assert.False(checks.CheckSampleInsertWhiteReference(black, false).Success);
            Assert.IsType<WhiteReferenceException>(checks.CheckSampleSpinnerWhiteReference(black, false).Exception);
            // One failure each from the four swapped checks above, none from the four that passed.
            Assert.Equal(4, failures);
            Assert.Throws<WhiteReferenceException>(() => checks.CheckStandardWhiteReference(black));
        }

        [Fact]
        public void FinderXFixTwoGlassChecks()
        {
            var sim = Plug(STM32_FINDER_X, "FX000018", 7);
            var dev = Open("FX000018");
            var finder = new StabilizedFinderX(dev, ReferenceWheelVersion.TitaniumDioxideZenithFinderX, "tests") {
                LightSourceWaitSpan = TimeSpan.Zero, ReferencingAverage = 10
            };
            // Set only through ExternalCalibrationFinished, so null after a call would mean the
            // event was not raised.
            bool? finished = null;
            finder.ExternalCalibrationFinished += success => finished = success;
            finder.Init();

            // a weak light source: the fix-2-glass white reference is too dark
            Assert.Throws<WhiteReferenceException>(() => finder.AcquireFixTwoGlassReferences(true));
            // The failure is reported through the event as well as thrown, and no white spectrum
            // is stored.
            Assert.False(finished);
            Assert.Null(finder.WhiteSpectrumPast);

            // stray light: the black reference is too bright
            sim.Firmware.Optics.Gain = 12.0;
            Assert.Throws<BlackReferenceException>(() => finder.AcquireFixTwoGlassReferences(true));
            // The rejected black reference is not kept either.
            Assert.Null(finder.BlackSpectrumPast);
        }
    
        [Fact]
        public void StabilizedFinderSDMastersRecalibrationAndSample()
        {
            var sim = Plug(CP2130_INNO_NIR, "SD000011", 1);
            var dev = Open("SD000011");
            var finder = new StabilizedFinderSD(dev, ReferenceWheelVersion.Auto, ExternalWhiteReferenceType.Titaniumdioxide, "tests") {
                LightSourceWaitSpan = TimeSpan.Zero
            };
            finder.WaitForExternalEmptyReference += () => sim.Firmware.Optics.Sample = l => FinderOptics.BLACK;
            finder.WaitForExternalWhiteReference += () => sim.Firmware.Optics.Sample = l => WHITE;
            // Assert.Throws matches the exact type, so Recalibrate before Init throws a plain
            // Exception.
            Assert.Throws<Exception>(() => finder.Recalibrate(false));     // Init() first

            Assert.Throws<StabilizedFinderSD.LowTemperatureException>(() => finder.Init());   // 30.5 °C < 45 °C
            // Lets Init go on despite the simulator's low temperature.
            finder.IgnoreLowTemperature = true;
            finder.Init();
            finder.Recalibrate(false);
            Assert.Equal(4, sim.Firmware.FinderPosition);                  // back in idle position

            // The solid sample is processed against the external white placed during
            // recalibration, hence WHITE − BLACK below.
            sim.Firmware.Optics.Sample = l => 0.4;
            finder.Acquire(false);
            var processed = finder.Process(false);
            Assert.Equal((0.4 - FinderOptics.BLACK) / (WHITE - FinderOptics.BLACK), processed.Reflectance.YMean(), 2);
        }
    
        [Fact]
        public void TransflectanceReferenceAndFluidSample()
        {
            var sim = Plug(CP2130_INNO_NIR, "FN000014", 1);
            var dev = Open("FN000014");
            var finder = CreateFinder(dev, sim);
            // The transflectance reference is taken with the Zenith white type instead of the
            // Titaniumdioxide type set in CreateFinder.
            finder.ExternalWhiteReferenceType = ExternalWhiteReferenceType.Zenith;

            // an insert that reflects too little
            sim.Firmware.Optics.Sample = l => 0.2;
            // A reflectance of 0.2 is rejected with the finder's own
            // InvalidTransflectReferenceException type, and no reference is stored.
            Assert.Throws<Finder.InvalidTransflectReferenceException>(() => finder.AcquireExternalTransflectanceReference());
            Assert.Null(finder.CurrentTransflectanceReferenceSpectrum);

            // a real insert: smooth, with a slope (a flat one looks like a white reference)
            Func<double, double> insert = l => 0.55 + 0.0002 * (l - 1450.0);
            sim.Firmware.Optics.Sample = insert;
            finder.AcquireExternalTransflectanceReference();
            Assert.NotNull(finder.CurrentTransflectanceReferenceSpectrum);

            sim.Firmware.Optics.Sample = l => 0.3;
            // true selects the fluid path, which processes against the transflectance reference.
            finder.Acquire(true);
            var processed = finder.Process(true);
            Assert.Equal(SpectrumType.ProcessedFluidSpecimen, processed.SpectrumType);
            int i = processed.Reflectance.X.FindIndex(x => x >= 1450.0);
            // insert(1450.0) is 0.55, so the expectation is (0.3 − BLACK) / (0.55 − BLACK) at the
            // first grid point at or above 1450 nm.
            Assert.Equal((0.3 - FinderOptics.BLACK) / (insert(1450.0) - FinderOptics.BLACK), processed.Reflectance.Y[i], 2);
        }
    }
}
