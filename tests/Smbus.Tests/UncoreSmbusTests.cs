/*
 * Exercises UncoreSmbus on the simulated machine: byte and word round trips on one controller,
 * separate buses for other controllers and CPUs, failed reads when no device answers or the status
 * never changes, and rejected hosts and indices. Each test builds its own instance and calls
 * SMBusInit before any read or write.
 */
using System;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using Xunit;

namespace Smbus.Tests
{
    /// <summary>
    /// The memory controller's SMBus, on the simulated machine in stubs/.
    /// </summary>
    public class UncoreSmbusTests
    {
        [Fact]
        public void WritesAndReadsBytesAndWordsOnTheChosenController()
        {
            UncoreSmbus uncore = new UncoreSmbus();
            // The first argument picks the CPU and the second the controller, as the messages in
            // the last test show.
            uncore.SMBusInit(1, 1);
            uncore.WriteSmb(0xA6, 0x20, 0x5A);
            Assert.Equal(0x5Au, uncore.ReadSmb(0xA6, 0x20));

            uncore.WordAccess = UncoreSmbus.SmbusWordAccess.Enable;
            uncore.WriteSmb(0xA6, 0x22, 0xBEEF);
            Assert.Equal(0xBEEFu, uncore.ReadSmb(0xA6, 0x22));
            uncore.WordAccess = UncoreSmbus.SmbusWordAccess.Disable;
            // With word access off, only the low byte comes back: 0xEF of the 0xBEEF written.
            Assert.Equal(0xEFu, uncore.ReadSmb(0xA6, 0x22));

            // the other controller and the other CPU drive buses of their own
            UncoreSmbus other = new UncoreSmbus(HInterfaceFactory.OpenInterface(HostInterfaceType.CLI));
            // Controller 0 of CPU 1 here and controller 1 of CPU 0 below both read 0 where the
            // first instance wrote 0x5A.
            other.SMBusInit(1, 0);
            Assert.Equal(0u, other.ReadSmb(0xA6, 0x20));
            other.SMBusInit(0, 1);
            Assert.Equal(0u, other.ReadSmb(0xA6, 0x20));
        }

        [Fact]
        public void ADeviceTypeWhereNothingAnswersFailsTheRead()
        {
            UncoreSmbus uncore = new UncoreSmbus();
            uncore.SMBusInit(0, 0);
            uncore.SMB_DTI = 0x3;
            Assert.Equal("Can not read data from device 02,offset 10", Assert.Throws<Exception>(() => uncore.ReadSmb(0xA4, 0x10)).Message);

            // so does a controller that never reports data or an error
            StuckStatusHostInterface stuck = new StuckStatusHostInterface(HostInterfaceType.CLI);
            uncore = new UncoreSmbus(stuck);
            uncore.SMBusInit(0, 0);
            // Set after SMBusInit so initialisation reads the machine's real status; from here
            // every status read gives 0, and the read fails with the same message as an unanswered
            // device.
            stuck.Status = 0;
            Assert.Equal("Can not read data from device 02,offset 10", Assert.Throws<Exception>(() => uncore.ReadSmb(0xA4, 0x10)).Message);
        }

        [Fact]
        public void RefusesAPciHostAControllerPastOneAndACpuPastTheList()
        {
            Assert.Equal("Host interface must be CLI or XDP!", Assert.Throws<Exception>(() => new UncoreSmbus(HInterfaceFactory.OpenInterface(HostInterfaceType.PCI))).Message);

            UncoreSmbus uncore = new UncoreSmbus(HInterfaceFactory.OpenInterface(HostInterfaceType.XDP));
            Assert.Equal("Controller number must be 0 or 1!", Assert.Throws<Exception>(() => uncore.SMBusInit(0, 2)).Message);
            Assert.Equal("Can not find controller 3CA8EA8 , CPU# 2!", Assert.Throws<Exception>(() => uncore.SMBusInit(2, 0)).Message);
        }
    }
}
