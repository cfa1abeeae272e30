/*
 * Exercises ZalriLor's IOController and LogicLine without any window. A controller built from
 * hardware id 031D with two logic lines is round-tripped through the shared ECU XML writer and
 * reader, copied and compared with Equals, renumbered after a move and checked for a valid line
 * count. Controller() is the common starting point and relies on LoadHWConfigFromXML finding 031D
 * in Global.AllHWConfigs. One test sets the static Global.ActiveIOController before calling the
 * static LogicLine.UpdateLineNumbers.
 */
using System;
using System.IO;
using System.Linq;
using FenleZa.Core.Models;
using FenleZa.Core.Models.XML;
using Xunit;
using ZalriLor.Models;

namespace Tests
{
    /// <summary>
    /// ZalriLor's model classes, which touch no WPF type.
    /// </summary>
    public class ZalriLorTests
    {
        static Operator Op(OperatorType type)
        {
            // Takes the operator from the shared LogicLine.Operators list; First throws if no
            // operator of that type exists.
            return LogicLine.Operators.First(o => o.Type == type);
        }

        /// <summary>
        /// A 031D module at source address 81, 500 kbit/s, with an AND line and a greater-than line.
        /// </summary>
        static IOController Controller()
        {
            IOController controller = new IOController() { SourceAddress = 0x81, BaudRate = 500 };
            controller.LoadHWConfigFromXML(0x031D);
            controller.Logic.Add(new LogicLine() { Operator = Op(OperatorType.And), AVariable = 1, AIndex = 2, BVariable = 3, BIndex = 4 });
            controller.Logic.Add(new LogicLine() { Operator = Op(OperatorType.GreaterThan), AVariable = 5, AIndex = 6, Value = 1000 });
            return controller;
        }

        [Fact]
        public void ZalriLor_ControllerSavedAsEcuFileReadsBackEqual()
        {
            IOController original = Controller();
            // OutputXML is what gets written, so it is rebuilt from the controller first.
            original.UpdateOutputXML();
            // A unique temp name keeps runs apart, and the finally block deletes the file even
            // when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "zalrilor-" + Guid.NewGuid() + ".xml");
            try
            {
                Assert.True(MPTXMLWriter.WriteFile(original.OutputXML, path));
                ecu read = MPTXMLReader.ReadOutputFile(path);
                Assert.Equal("031D", read.hwid);
                // The first written location starts at the configuration's EEPROMStartAddress.
                Assert.Equal(original.Configuration.EEPROMStartAddress, read.location[0].startAddress);

                // Loading back needs OutputXML set before LoadFromOutputXML rebuilds the logic
                // lines from it.
                IOController loaded = new IOController() { OutputXML = read };
                loaded.LoadFromOutputXML();
                Assert.Equal(2, loaded.Logic.Count);
                Assert.True(loaded.Equals(original));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ZalriLor_LoadHWConfigTakesKnownHWIDAndThrowsOnUnknown()
        {
            IOController controller = new IOController();
            controller.LoadHWConfigFromXML(0x031D);
            // Assert.Same requires the controller to hold the shared configuration instance for
            // 031D itself, not a copy; an unknown id such as 0xBEEF must throw.
            Assert.Same(Global.AllHWConfigs.AllHardwareConfigurations.First(c => c.HWID == 0x031D), controller.Configuration);
            Assert.Throws<ArgumentException>(() => controller.LoadHWConfigFromXML(0xBEEF));
        }

        [Fact]
        public void ZalriLor_EqualsSeesEditsMadeAfterACopy()
        {
            IOController controller = Controller();
            IOController copy = new IOController(controller);
            Assert.True(copy.Equals(controller));
            // Changing the copy's SWID must break equality, and later editing a line value on the
            // original must break a fresh copy's equality as well.
            copy.Configuration.SWID = 0x0999;
            Assert.False(copy.Equals(controller));

            copy = new IOController(controller);
            controller.Logic[1].Value = 999;
            Assert.False(copy.Equals(controller));
        }

        [Fact]
        public void ZalriLor_UpdateLineNumbersNumbersFromOneAfterAMove()
        {
            Global.ActiveIOController = Controller();
            LogicLine first = Global.ActiveIOController.Logic[0];
            Global.ActiveIOController.Logic.Move(0, 1);
            LogicLine.UpdateLineNumbers();
            // Lines are numbered from 1 in list order, so the line moved down becomes 2.
            Assert.Equal(new[] { 1, 2 }, Global.ActiveIOController.Logic.Select(l => l.LineNumber));
            Assert.Equal(2, first.LineNumber);
        }

        [Fact]
        public void ZalriLor_ValidControllerNeedsOneToMaxLines()
        {
            IOController controller = Controller();
            Assert.True(controller.ValidController);
            controller.Logic.Clear();
            Assert.False(controller.ValidController);
            // The loop runs NumMaxInstructions + 1 times, one line over the limit: with a maximum
            // of 100, it adds 101 lines.
            for (int i = 0; i <= controller.Configuration.NumMaxInstructions; i++)
            {
                controller.Logic.Add(new LogicLine());
            }
            Assert.False(controller.ValidController);
        }
    }
}
