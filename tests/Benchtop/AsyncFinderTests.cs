/*
 * Checks the asynchronous finder wrappers against simulated spectrometers on the shared USB bus.
 * Each test opens a device and configures a wrapper, then subscribes to its events and calls
 * Start. It then sets AcquisitionRequest and waits on a ManualResetEventSlim that either
 * NewProcessedSpectrum or Exception sets, or it waits for the worker to go idle before the next
 * request. Replacing the optics' Sample function between requests changes what the device sees on
 * the window, so it plays the part of swapping references and samples. Expected reflectances
 * follow (sample − BLACK) / (white − BLACK).
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using LibUsbDotNet;
using Obrinex.SGS.Benchtop;
using Obrinex.Spectroscopy;
using Obrinex.Spectroscopy.Processing;
using Obrinex.Spectroscopy.ReferenceChecks;
using SgsSimulator;
using Xunit;

namespace Obrinex.Tests.Benchtop
{
    /// <summary>
    /// The thread wrappers: a sample acquisition requested from the caller's thread is answered with the
    /// processed spectrum through NewProcessedSpectrum (or the failure through Exception).
    /// </summary>
    [Collection("UsbBus")]
    public class AsyncFinderTests : IDisposable
    {
        /// <summary>
        /// Reuses FinderTests' Plug and Dispose, so devices plugged through it are detached and the
        /// device list is closed when this class is disposed.
        /// </summary>
        readonly FinderTests bench = new FinderTests();
        /// <summary>
        /// Only the SD test sets this, because it attaches its own simulator instead of going
        /// through bench, so Dispose detaches it only when it is non-null.
        /// </summary>
        SimulatedSgs1900 sgs1900;

        public void Dispose()
        {
            // bench closes the device list before any simulator is taken off the bus.
            bench.Dispose();
            if (sgs1900 != null) {
                UsbBus.Detach(sgs1900);
            }
        }

        // an SGS1900 (protocol 0.20) with a finder: stabilized light source, internal references from the wheel,
        // external ones and the sample on the sample window
        [Fact]
        public void AsyncFinderSdReportsReferencesAndProcessedSample()
        {
            const double WHITE = 0.95;
            // FinderOptics gives the simulator optics whose Sample function decides the
            // reflectance seen at each wavelength.
            sgs1900 = new SimulatedSgs1900("SD000020", 20, null, null) { Finder = new FinderOptics() };
            UsbBus.Attach(sgs1900);
            var dev = FinderTests.Open("SD000020");
            var finder = new AsyncStabilizedFinderSd(dev, ReferenceWheelVersion.Auto, ExternalWhiteReferenceType.Titaniumdioxide, "tests") {
                StabilizationIsActive = false, TransflectanceMode = false, AutoAcquisitionSequence = true, AverageCount = 10
            };

            // StateChanged is raised away from the test thread, so the states are gathered in a
            // ConcurrentQueue; processed and error are only read after done has been waited on.
            var states = new ConcurrentQueue<AsyncStabilizedFinderSd.StateType>();
            Spectrum processed = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            finder.StateChanged += s => states.Enqueue(s);
            finder.NewProcessedSpectrum += s => { processed = s; done.Set(); };
            finder.Exception += e => { error = e; done.Set(); };
            // Handlers are attached before Start so that no event raised by the worker is missed.
            finder.Start();

            // the white left on the window for the black reference
            sgs1900.Finder.Sample = l => WHITE;
            // With white on the window, this request is expected to end in a
            // BlackReferenceException, but only after the dark, wavelength and white internal
            // references were taken, as the asserted states show.
            finder.AcquisitionRequest = AsyncStabilizedFinderSd.AcquisitionType.ExtEmpty;
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            Assert.IsType<Finder.BlackReferenceException>(error);
            Assert.Contains(AsyncStabilizedFinderSd.StateType.DarkIntensity, states);
            Assert.Contains(AsyncStabilizedFinderSd.StateType.InternalWavelengthReference, states);
            Assert.Contains(AsyncStabilizedFinderSd.StateType.InternalWhiteReference, states);
            Assert.NotNull(finder.CurrentInternalOxidRefSpectrum);
            // Waiting for idle keeps the next change of Sample from landing while the worker is
            // still busy with the failed request.
            finder.WaitForIdle(60000, null);

            // Cleared so that the Assert.Null below only reflects the black and white reference
            // requests.
            error = null;
            sgs1900.Finder.Sample = l => FinderOptics.BLACK;
            finder.AcquisitionRequest = AsyncStabilizedFinderSd.AcquisitionType.ExtEmpty;
            finder.WaitForIdle(60000, null);
            sgs1900.Finder.Sample = l => WHITE;
            finder.AcquisitionRequest = AsyncStabilizedFinderSd.AcquisitionType.ExtWhite;
            finder.WaitForIdle(60000, null);
            Assert.Null(error);
            Assert.NotNull(finder.CurrentExternalBlackSpectrum);
            Assert.NotNull(finder.CurrentExternalWhiteSpectrum);
            // the internal dark (from the acquisitions' dark word, the light source left on) lies below the black reference
            Assert.True(finder.CurrentInternalDarkRefSpectrum.RawIntensity.YMean() < finder.CurrentExternalBlackSpectrum.RawIntensity.YMin());

            // done is still set from the earlier exception, and without Reset the next Wait would
            // return at once.
            done.Reset();
            sgs1900.Finder.Sample = l => 0.4;
            finder.AcquisitionRequest = AsyncStabilizedFinderSd.AcquisitionType.Sample;
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            finder.Stop();

            Assert.Null(error);
            Assert.Equal(SpectrumType.ProcessedSolidSpecimen, processed.SpectrumType);
            Assert.Equal(4, sgs1900.FinderPosition);                    // back in the transflectance position
            // Example: with WHITE 0.95 and a sample of 0.4, expected is (0.4 − BLACK) / (0.95 −
            // BLACK), and the mean reflectance must lie within ±0.01 of it.
            double expected = (0.4 - FinderOptics.BLACK) / (WHITE - FinderOptics.BLACK);
            Assert.InRange(processed.Reflectance.YMean(), expected - 0.01, expected + 0.01);
        }

        [Fact]
        public void AsyncFinderXReportsProcessedSample()
        {
            // 0x2F is the product ID that FinderTests names STM32_FINDER_X; the Gain is raised
            // before the device is opened.
            var sim = bench.Plug(0x2F, "FX000020", 7);
            sim.Firmware.Optics.Gain = 2.0;
            sim.Firmware.Optics.Sample = l => 0.4;
            var dev = FinderTests.Open("FX000020");
            // No external white is placed on the window in this test, so the expectation below
            // divides by 1.0 − BLACK rather than by WHITE.
            var finder = new AsyncStabilizedFinderX(dev, ReferenceWheelVersion.TitaniumDioxideZenithFinderX, ExternalWhiteReferenceType.Zenith, "tests") {
                StabilizationIsActive = false, TransflectanceMode = false, AverageCount = 10
            };

            Spectrum processed = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            finder.NewProcessedSpectrum += s => { processed = s; done.Set(); };
            finder.Exception += e => { error = e; done.Set(); };

            finder.Start();
            finder.AcquisitionRequest = AsyncStabilizedFinderX.AcquisitionType.Sample;
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            finder.Stop();

            Assert.Null(error);
            Assert.Equal(SpectrumType.ProcessedSolidSpecimen, processed.SpectrumType);
            // Compared to three decimal places, which is tighter than the ±0.01 range of the SD
            // test.
            Assert.Equal((0.4 - FinderOptics.BLACK) / (1.0 - FinderOptics.BLACK), processed.Reflectance.YMean(), 3);
        }

        [Fact]
        public void AsyncFinderXTransflectanceInsertAndFluidSample()
        {
            // A serial of its own keeps this simulator apart from the one in the test above within
            // the shared device list.
            var sim = bench.Plug(0x2F, "FX000021", 7);
            sim.Firmware.Optics.Gain = 2.0;
            var dev = FinderTests.Open("FX000021");
            var finder = new AsyncStabilizedFinderX(dev, ReferenceWheelVersion.TitaniumDioxideZenithFinderX, ExternalWhiteReferenceType.Zenith, "tests") {
                StabilizationIsActive = false, TransflectanceMode = true, AverageCount = 10
            };

            Spectrum processed = null;
            Exception error = null;
            var done = new ManualResetEventSlim();
            finder.NewProcessedSpectrum += s => { processed = s; done.Set(); };
            finder.Exception += e => { error = e; done.Set(); };
            finder.Start();

            // a flat insert looks like a white reference
            sim.Firmware.Optics.Sample = l => 0.55;
            // A flat insert is expected to be rejected with InvalidTransflectReferenceException,
            // and no transflectance reference is kept.
            finder.AcquisitionRequest = AsyncStabilizedFinderX.AcquisitionType.ExtTransflectanceInsert;
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            Assert.IsType<InvalidTransflectReferenceException>(error);
            Assert.Null(finder.CurrentTransflectanceReferenceSpectrum);

            error = null;
            // A slope of 0.0002 per nm around 1450 nm: 0.55 at 1450, 0.57 at 1550, 0.53 at 1350.
            sim.Firmware.Optics.Sample = l => 0.55 + 0.0002 * (l - 1450.0);
            finder.AcquisitionRequest = AsyncStabilizedFinderX.AcquisitionType.ExtTransflectanceInsert;
            // This request is expected to succeed, so the test waits for the worker to go idle or
            // into warmup instead of waiting on done.
            finder.WaitForIdleOrWarmup(60000, null);
            Assert.NotNull(finder.CurrentTransflectanceReferenceSpectrum);

            // Reset because done was set by the insert's exception above.
            done.Reset();
            sim.Firmware.Optics.Sample = l => 0.3;
            finder.AcquisitionRequest = AsyncStabilizedFinderX.AcquisitionType.Sample;
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            finder.Stop();

            Assert.Null(error);
            Assert.Equal(SpectrumType.ProcessedFluidSpecimen, processed.SpectrumType);
            // The first grid point at or above 1450 nm is where the insert is about 0.55, so the
            // fluid reflectance there is (0.3 − BLACK) / (0.55 − BLACK); the comparison uses only
            // two decimals because that point may lie slightly above 1450.
            int i = processed.Reflectance.X.FindIndex(x => x >= 1450.0);
            Assert.Equal((0.3 - FinderOptics.BLACK) / (0.55 - FinderOptics.BLACK), processed.Reflectance.Y[i], 2);
        }
    }
}
