using System;
using System.Threading;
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
        readonly FinderTests bench = new FinderTests();

        public void Dispose()
        {
            bench.Dispose();
        }

        [Fact]
        public void AsyncFinderXReportsProcessedSample()
        {
            var sim = bench.Plug(0x2F, "FX000020", 7);
            sim.Firmware.Optics.Gain = 2.0;
            sim.Firmware.Optics.Sample = l => 0.4;
            var dev = FinderTests.Open("FX000020");
            var finder = new AsyncStabilizedFinderX(dev, ReferenceWheelVersion.SgsNt_Standard, ExternalWhiteReferenceType.Zenith, "tests") {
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
            Assert.Equal((0.4 - FinderOptics.BLACK) / (1.0 - FinderOptics.BLACK), processed.Reflectance.YMean(), 3);
        }

        [Fact]
        public void AsyncFinderXTransflectanceInsertAndFluidSample()
        {
            var sim = bench.Plug(0x2F, "FX000021", 7);
            sim.Firmware.Optics.Gain = 2.0;
            var dev = FinderTests.Open("FX000021");
            var finder = new AsyncStabilizedFinderX(dev, ReferenceWheelVersion.SgsNt_Standard, ExternalWhiteReferenceType.Zenith, "tests") {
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
            finder.AcquisitionRequest = AsyncStabilizedFinderX.AcquisitionType.ExtTransflectanceInsert;
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            Assert.IsType<InvalidTransflectReferenceException>(error);
            Assert.Null(finder.CurrentTransflectanceReferenceSpectrum);

            error = null;
            sim.Firmware.Optics.Sample = l => 0.55 + 0.0002 * (l - 1450.0);
            finder.AcquisitionRequest = AsyncStabilizedFinderX.AcquisitionType.ExtTransflectanceInsert;
            finder.WaitForIdleOrWarmup(60000, null);
            Assert.NotNull(finder.CurrentTransflectanceReferenceSpectrum);

            done.Reset();
            sim.Firmware.Optics.Sample = l => 0.3;
            finder.AcquisitionRequest = AsyncStabilizedFinderX.AcquisitionType.Sample;
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
            finder.Stop();

            Assert.Null(error);
            Assert.Equal(SpectrumType.ProcessedFluidSpecimen, processed.SpectrumType);
            int i = processed.Reflectance.X.FindIndex(x => x >= 1450.0);
            Assert.Equal((0.3 - FinderOptics.BLACK) / (0.55 - FinderOptics.BLACK), processed.Reflectance.Y[i], 2);
        }
    }
}
