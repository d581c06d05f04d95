/*
 * Runs the program's main window in this process on its own UI thread, and drives it by reflection
 * on its private menu items, key handlers and fields. The tests check menus, keys, speed, tapes,
 * the debugger, sound, the gamepad and error paths. One ProgramWindow is built for the whole test
 * collection and shared by every test. The FormTests constructor reboots it to the 48K prompt
 * before each test, so a test must leave it running at normal speed with no dialogs open. Calls
 * that touch controls go through Ui, which runs them on the UI thread, while machine state is read
 * directly. The last test also starts a second copy of the program and steers it with xdotool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Core;
using Desktop;
using Vortice.XInput;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One Form1, started as Program starts it, on its own UI thread. The sound stand-in writes to
    /// WINMM_OUT, which is set before the form opens its sound device.
    /// </summary>
    public sealed class ProgramWindow : IDisposable
    {
        /// <summary>
        /// Temporary file that receives the sound output; MeasureTone empties it and reads it back.
        /// </summary>
        public readonly string SoundFile = Path.GetTempFileName();
        /// <summary>
        /// Assigned inside the UI thread; it is set by the time the constructor returns, because
        /// Shown can only fire once the form exists.
        /// </summary>
        public Form1 Form = null!;

        public ProgramWindow()
        {
            // The variable is process-wide, so every form created later in this test process sees
            // the same file.
            Environment.SetEnvironmentVariable("WINMM_OUT", SoundFile);
            var shown = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                Form = new Form1();
                Form.Shown += (s, e) => shown.Set();
                Application.Run(Form);
            });
            // Windows Forms controls, and the file dialogs opened by menu items, need a
            // single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            // The message loop never ends, so the thread is a background one and does not keep the
            // test process alive after the runner finishes.
            thread.IsBackground = true;
            thread.Start();
            // Waits up to 30 seconds for the first Shown event; on timeout the message lists the
            // titles of whatever forms did open.
            if (!shown.Wait(30000)) throw new TimeoutException("the window was not shown: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
        }

        /// <summary>
        /// Read afresh on every use, so it follows whichever machine object the form holds at that
        /// moment.
        /// </summary>
        public SpectrumMachine Machine => Field<SpectrumMachine>("_machine");

        /// <summary>
        /// Reads a non-public instance field from owner, or from the main form when owner is null.
        /// With these flags GetField only finds fields declared on the object's own runtime type. A
        /// misspelt name makes the null-forgiving operator fail with a NullReferenceException.
        /// </summary>
        public T Field<T>(string name, object? owner = null) =>
            (T)(owner ?? Form).GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner ?? Form);

        /// <summary>
        /// Runs the delegate synchronously on the UI thread and casts its result; void actions are
        /// wrapped to return 0 so they fit this signature.
        /// </summary>
        public T Ui<T>(Func<T> action) => (T)Form.Invoke(action);

        /// <summary>
        /// PerformClick runs the item's Click handlers without the menu having to be open.
        /// </summary>
        public void Click(string menuItem) => Ui(() => { Field<ToolStripMenuItem>(menuItem).PerformClick(); return 0; });

        /// <summary>
        /// Calls the form's protected OnKeyDown or OnKeyUp directly, so keys reach the form
        /// whichever window has focus.
        /// </summary>
        public void Key(Keys key, bool down) =>
            Ui(() => typeof(Form1).GetMethod(down ? "OnKeyDown" : "OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(Form, new object[] { new KeyEventArgs(key) }));

        /// <summary>
        /// Maps each character that Spectrum.Type passes to a Keys value. '$' becomes Ctrl (SYMBOL
        /// SHIFT), newline Enter and digits D0 to D9; a letter becomes its upper-case code, which
        /// equals its Keys value. Key timing follows the form's own frame counter.
        /// </summary>
        public void Type(string text) => Spectrum.Type(text, (c, down) => Key(
            c == '$' ? Keys.ControlKey : c == '\n' ? Keys.Enter : c == ' ' ? Keys.Space : char.IsDigit(c) ? Keys.D0 + (c - '0') : (Keys)char.ToUpper(c),
            down), () => Form.TotalFrameCount);

        public void WaitFrames(int count) => Spectrum.WaitFrames(() => Form.TotalFrameCount, count);

        public void WaitForScreen(string text) =>
            Spectrum.WaitFor(() => Spectrum.ScreenText(Machine).Contains(text), () => Form.TotalFrameCount);

        /// <summary>
        /// Resets the 48K machine and waits for its prompt, so each test starts from a booted machine.
        /// </summary>
        public void Boot48K()
        {
            // A breakpoint left by an earlier test would stop the boot part-way.
            Machine.Breakpoint = null;
            // Model first, then Run in case a test left the machine paused, then Reset.
            Click("spectrum48KToolStripMenuItem");
            Click("runToolStripMenuItem");
            Click("resetToolStripMenuItem");
            // The frame counter restarts on reset, so a count under 50 shows the reset has taken
            // effect; otherwise the old screen's boot line could satisfy the next wait.
            Spectrum.WaitFor(() => Form.TotalFrameCount < 50, () => Form.TotalFrameCount);
            WaitForScreen("1981");
            // The editor takes keys a little after the message shows.
            WaitFrames(25);
        }

        /// <summary>
        /// Stops the machine once every test in the collection is done; the UI thread is a
        /// background thread and ends with the process.
        /// </summary>
        public void Dispose() => Machine.Stop();
    }

    /// <summary>
    /// ICollectionFixture makes xUnit create one ProgramWindow for every test class in this
    /// collection and dispose it after the last of them.
    /// </summary>
    [CollectionDefinition("program window")]
    public class ProgramWindowCollection : ICollectionFixture<ProgramWindow> { }

    [Collection("program window")]
    public class FormTests
    {
        private readonly ProgramWindow _window;

        /// <summary>
        /// xUnit builds a new FormTests for every test, so each test starts from a freshly booted
        /// 48K machine in the shared window.
        /// </summary>
        public FormTests(ProgramWindow window)
        {
            _window = window;
            window.Boot48K();
        }

        [Fact]
        public void StartBootsTheRomDrawsTheScreenAndShowsStatsInTheTitle()
        {
            // The title is written every 50 frames: frame 100 ends the first 50 at normal speed since the reset.
            Spectrum.WaitFor(() => _window.Form.TotalFrameCount > 100, () => _window.Form.TotalFrameCount);
            // The FPS figure is matched as digits with one decimal, so any frame rate passes while
            // the title's layout is fixed.
            Assert.Matches(@"^Welrano Sinclair ZX Spectrum 48K - 2026 - FPS: \d+\.\d - Tape Loaded: False$", _window.Ui(() => _window.Form.Text));
            // The bitmap is read on the UI thread; pixel (0,0) lies in the border, whose value
            // after boot is checked as ARGB 0xFFD7D7D7.
            var border = _window.Ui(() => _window.Field<System.Drawing.Bitmap>("_screenBitmap").GetPixel(0, 0));
            Assert.Equal(unchecked((int)0xFFD7D7D7), border.ToArgb());
        }

        [Fact]
        public void TypedKeysReachTheSpectrum()
        {
            // '+' is typed with SYMBOL SHIFT held, so this covers the whole path from key events
            // through the keyboard rows into the BASIC editor.
            _window.Type("print 2+2\n");
            _window.WaitForScreen("OK");
            // The result is printed on the top line, so the screen text starts with it.
            Assert.StartsWith("4", Spectrum.ScreenText(_window.Machine));

            // Shift is CAPS SHIFT, Ctrl SYMBOL SHIFT; cursor keys and Backspace add CAPS SHIFT.
            var rows = _window.Machine.IoBus.KeyboardRows;
            // Each entry gives a key, the row it must pull down and that row's expected value,
            // where a cleared bit is a held key. Traced through Spectrum's row table: Left clears
            // bit 4 of row 3 ('5'), Right bit 2 of row 4 ('8') and Back bit 0 of row 4 ('0').
            // Shift clears bit 0 of row 0 and Ctrl bit 1 of row 7.
            foreach (var (key, row, bits) in new[] { (Keys.ShiftKey, 0, 0xFE), (Keys.ControlKey, 7, 0xFD), (Keys.Left, 3, 0xEF), (Keys.Right, 4, 0xFB), (Keys.Back, 4, 0xFE) })
            {
                _window.Key(key, true);
                Assert.Equal(bits, rows[row]);
                // For keys other than the two shifts, CAPS SHIFT (row 0, bit 0) must be held at
                // the same time.
                if (key != Keys.ShiftKey && key != Keys.ControlKey) Assert.Equal(0xFE, rows[0]);
                _window.Key(key, false);
                // Releasing must restore every row to 0xFF, so a bit left down by a combined key
                // shows up here.
                Assert.All(rows, r => Assert.Equal(0xFF, r));
            }
        }

        [Fact]
        public void ModelMenuAndResetBootTheChosenModel()
        {
            // Some BASIC runs first, so the later waits for the boot line prove that the model
            // switch really restarted the machine.
            _window.Type("print 1\n");
            _window.WaitForScreen("OK");

            _window.Click("spectrum128KPlus2AToolStripMenuItem");
            _window.WaitForScreen("1981");
            Assert.Equal(MachineModel.SpectrumPlus2A, _window.Machine.CurrentModel);
            // Port 0x7FFD value 3 pages RAM bank 3 in at 0xC000, so the byte written there must
            // land at the start of bank 3.
            _window.Machine.IoBus.Write(0x7FFD, 0x03);
            _window.Machine.Memory.Write(0xC000, 0x77);
            Assert.Equal(0x77, _window.Machine.Memory.GetRamBank(3)[0]);

            _window.Click("resetToolStripMenuItem");
            Spectrum.WaitFor(() => _window.Form.TotalFrameCount < 50, () => _window.Form.TotalFrameCount);
            _window.WaitForScreen("1981");
            // Reset must put the paging register's three bank bits back to 0.
            Assert.Equal(0, _window.Machine.Memory.Port7FFD & 0x07);

            _window.Click("spectrum48KToolStripMenuItem");
            _window.WaitForScreen("1981");
            Assert.Equal(MachineModel.Spectrum48K, _window.Machine.CurrentModel);
        }

        [Fact]
        public void PauseStopsFramesStepRunsOneInstructionAndRunResumes()
        {
            // Sleeps 100 ms so a frame already under way can finish, then requires the counter to
            // stay still for 300 ms.
            _window.Click("pauseToolStripMenuItem");
            Thread.Sleep(100);
            long frames = _window.Form.TotalFrameCount;
            Thread.Sleep(300);
            Assert.Equal(frames, _window.Form.TotalFrameCount);

            var cpu = _window.Machine.Cpu;
            long tStates = cpu.TotalTStates;
            _window.Click("stepToolStripMenuItem");
            // A single Z80 instruction takes between 4 and 23 T-states, so this range shows Step
            // ran one instruction's worth rather than nothing or a whole frame.
            Assert.InRange(cpu.TotalTStates - tStates, 4, 23);

            _window.Click("runToolStripMenuItem");
            // Five more frames show the machine is running again for the next test.
            _window.WaitFrames(5);
        }

        [Fact]
        public void HighSpeedRunsMoreFramesASecondThanNormalSpeed()
        {
            // Counts the frames drawn in one wall-clock second.
            double Rate()
            {
                long start = _window.Form.TotalFrameCount;
                Thread.Sleep(1000);
                return _window.Form.TotalFrameCount - start;
            }

            double normal = Rate();
            _window.Click("HighSpeedToolStripMenuItem");
            double high = Rate();
            // High speed is switched off before the asserts, so a failure still leaves the shared
            // window at normal speed.
            _window.Click("HighSpeedToolStripMenuItem");
            // Allows 35 to 60 frames a second around the normal 50, for scheduling jitter.
            Assert.InRange(normal, 35, 60);
            Assert.True(high > 3 * normal, $"{high} frames a second at high speed, {normal} at normal speed");
        }

        /// <summary>
        /// Each of these menus must hold exactly one included program; Single throws otherwise.
        /// </summary>
        private ToolStripItem Included(string menu) => _window.Field<ToolStripMenuItem>(menu).DropDownItems.Cast<ToolStripItem>().Single();

        [Fact]
        public void IncludedProgramsLoadFastFromTheMenusAndInRealTimeWithPlayTape()
        {
            var fastLoad = _window.Field<ToolStripMenuItem>("fastLoadToolStripMenuItem");
            // Fast load starts off in the shared window; this click turns it on and the one after
            // the loop turns it off again.
            Assert.False(_window.Ui(() => fastLoad.Checked));
            _window.Click("fastLoadToolStripMenuItem");

            foreach (var menu in new[] { "tAPToolStripMenuItem1", "TZXToolStripMenuItem1" })
            {
                Assert.Equal("Hello", Included(menu).Text);
                // The entry puts the tape in the deck; typing LOAD "" then reads it, quickly
                // because fast load is on.
                _window.Ui(() => { Included(menu).PerformClick(); return 0; });
                _window.Type("load \"\"\n");
                _window.WaitForScreen("Hello, Spectrum!");
                // Rebooting between formats keeps the first program's message from satisfying the
                // second wait.
                _window.Boot48K();
            }

            _window.Click("fastLoadToolStripMenuItem");
            _window.Ui(() => { Included("tAPToolStripMenuItem1").PerformClick(); return 0; });
            _window.Type("load \"\"\n");
            // With fast load off, the tape has to be played in real time; the item's text then
            // toggles to Stop Tape.
            _window.Click("playTapeToolStripMenuItem");
            Assert.Equal("Stop Tape", _window.Ui(() => _window.Field<ToolStripMenuItem>("playTapeToolStripMenuItem").Text));
            // High speed only shortens the real-time load and is switched off right after it.
            _window.Click("HighSpeedToolStripMenuItem");
            _window.WaitForScreen("Hello, Spectrum!");
            _window.Click("HighSpeedToolStripMenuItem");
            // The second click stops the tape, leaving the shared deck idle for the next test.
            _window.Click("playTapeToolStripMenuItem");

            _window.Boot48K();
            // A snapshot needs no LOAD: choosing the entry alone brings up the program's message.
            _window.Ui(() => { Included("SNAPToolStripMenuItem1").PerformClick(); return 0; });
            _window.WaitForScreen("Hello, Spectrum!");
        }

        [Fact]
        public void DebuggerShowsTheMachineAndItsBreakpointPausesIt()
        {
            _window.Click("debuggerToolStripMenuItem");
            // The debugger form is read from the main form's private field, and its controls
            // through Field with that form as owner.
            var debugger = _window.Field<DebuggerForm>("_debugger");
            string Text(string control) => _window.Ui(() => _window.Field<Control>(control, debugger).Text);

            // A breakpoint at the frame interrupt's handler pauses there.
            _window.Ui(() => _window.Field<TextBox>("txtBreakpoint", debugger).Text = "0038");
            _window.Ui(() => { _window.Field<Button>("btnSetBreakpoint", debugger).PerformClick(); return 0; });
            // Waits until the CPU reaches 0x0038; still being there 200 ms later shows the machine
            // paused rather than passing through.
            Spectrum.WaitFor(() => _window.Machine.Cpu.PC == 0x0038, () => _window.Form.TotalFrameCount);
            Thread.Sleep(200);
            Assert.Equal(0x0038, _window.Machine.Cpu.PC);
            // A further pause before the debugger's labels are read on the UI thread.
            Thread.Sleep(100);
            Assert.Equal("PC: 0038", Text("lblPC"));
            // Taking the interrupt clears IFF1, and the 48K ROM runs in interrupt mode 1.
            Assert.Equal("IFF1: False", Text("lblIff1"));
            Assert.Equal("Interrupt Mode: 1", Text("lblIE"));
            Assert.Equal("Flags: " + _window.Machine.Cpu.GetFlagsString(), Text("lblFlags"));
            Assert.Equal($"T-States: {_window.Machine.Cpu.TotalTStates}", Text("lblTStates"));
            Assert.StartsWith("Frames Rendered: ", Text("lblFrames"));
            var lines = _window.Ui(() => debugger.lstDisassembly.Items.Cast<string>().ToArray());
            // Eight disassembled lines start at the PC, and the stack view holds five entries.
            Assert.Equal(8, lines.Length);
            Assert.StartsWith("0038: PUSH", lines[0]);
            Assert.Equal(5, _window.Ui(() => _window.Field<ListBox>("lstStack", debugger).Items.Count));

            _window.Ui(() => _window.Field<TextBox>("txtMemoryStart", debugger).Text = "4000");
            var dump = Text("txtMemoryView").Split('\n');
            Assert.Equal(41, dump.Length);
            Assert.StartsWith("4000: ", dump[0]);
            Assert.StartsWith("4270: ", dump[39]);
            _window.Ui(() => _window.Field<TextBox>("txtMemoryStart", debugger).Text = "zz");
            // Text that is not hex replaces the dump with this message.
            Assert.Equal("Invalid Hex Address!", Text("txtMemoryView"));

            // Step moves past the breakpoint; text that is not hex clears it.
            _window.Click("stepToolStripMenuItem");
            // The PUSH at 0x0038 is one byte long, so Step leaves PC at 0x0039 and moves past the
            // breakpoint.
            Assert.Equal(0x0039, _window.Machine.Cpu.PC);
            _window.Ui(() => _window.Field<TextBox>("txtBreakpoint", debugger).Text = "xyz");
            _window.Ui(() => { _window.Field<Button>("btnSetBreakpoint", debugger).PerformClick(); return 0; });
            // The form's own Breakpoint property is cleared, not only the text box.
            Assert.Null(_window.Form.Breakpoint);
            _window.Click("runToolStripMenuItem");
            _window.WaitFrames(5);
            _window.Ui(() => { debugger.Close(); return 0; });
        }

        // Frequency of the loudest tone in the sound written since the file was emptied.
        private double MeasureTone(Action play, double seconds)
        {
            // Emptying the file makes the measurement start at the play call.
            File.WriteAllBytes(_window.SoundFile, new byte[0]);
            play();
            Thread.Sleep((int)(seconds * 1000));
            byte[] bytes = File.ReadAllBytes(_window.SoundFile);
            // Samples are 32-bit floats of four bytes each; a trailing partial sample is dropped.
            var samples = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, i * 4)).ToArray();
            // Windows are 4410 samples long, a tenth of a second as the assert message counts
            // them. Only windows that start at a multiple of 4410 and have a full window after
            // them are tried. A window counts as loud when its peak passes 0.05.
            var loud = Enumerable.Range(0, samples.Length - 4410).Where(i => i % 4410 == 0)
                .Where(i => samples.Skip(i).Take(4410).Max() > 0.05).ToArray();
            Assert.True(loud.Length >= 3, $"{loud.Length} loud tenths of a second in {samples.Length} samples");
            // The first and last loud windows may hold only part of the tone, so they are dropped;
            // each upward zero crossing in the rest is one cycle.
            int crossings = loud.Skip(1).Take(loud.Length - 2).Sum(i => Enumerable.Range(i, 4410).Count(k => samples[k] < 0 && samples[k + 1] >= 0));
            // Cycles divided by the middle windows' length in seconds: for example, 52 crossings
            // in 2 windows give 52 / 0.2 = 260 Hz.
            return crossings / ((loud.Length - 2) * 0.1);
        }

        [Fact]
        public void BeeperAndAyToneReachTheSoundDeviceAtTheirPitch()
        {
            // BEEP 1,0 sounds about 261.6 Hz for one second; 2.5 seconds covers the typing and the
            // note.
            Assert.InRange(MeasureTone(() => _window.Type("beep 1,0\n"), 2.5), 255, 268); // middle C

            var io = _window.Machine.IoBus;
            Assert.InRange(MeasureTone(() =>
            {
                // Register 8 sets channel A's volume to 15 and registers 0 and 1 its tone period
                // to 254. Mixer value 0x3E enables only channel A's tone. That gives 1,773,400 /
                // 16 / 254 ≈ 436 Hz.
                foreach (var (register, value) in new[] { (8, 15), (0, 254), (1, 0), (7, 0x3E) })
                {
                    io.Write(0xFFFD, (byte)register);
                    io.Write(0xBFFD, (byte)value);
                }
            }, 1.0), 430, 442);
            // Volume A goes back to 0 so the tone does not keep sounding into later tests.
            io.Write(0xFFFD, 8);
            io.Write(0xBFFD, 0);
        }

        [Fact]
        public void GamepadSetsTheKempstonPortOnceAFrame()
        {
            var io = _window.Machine.IoBus;
            // XInput.PluggedIn replaces the controller the form polls. Each change is checked two
            // frames later, since the port is set once a frame.
            XInput.PluggedIn = new Gamepad { Buttons = GamepadButtons.DPadRight | GamepadButtons.A };
            _window.WaitFrames(2);
            // Right is bit 0 and fire bit 4, so right plus A reads 0x11; left, down and up are
            // bits 1, 2 and 3, so they read 0x0E.
            Assert.Equal(0x11, io.Read(0x001F));
            XInput.PluggedIn = new Gamepad { Buttons = GamepadButtons.DPadLeft | GamepadButtons.DPadDown | GamepadButtons.DPadUp };
            _window.WaitFrames(2);
            Assert.Equal(0x0E, io.Read(0x001F));
            XInput.PluggedIn = null;
            _window.WaitFrames(2);
            // With no pad plugged in, the port reads 0.
            Assert.Equal(0x00, io.Read(0x001F));
        }

        [Fact]
        public void AFaultInsideTheMachinePausesItAndShowsItsMessage()
        {
            // A snapshot whose border byte is past the palette makes the ULA fail in the loop.
            var snapshot = Spectrum.Resource("Desktop.ROMS.Snapshot.Hello.sna");
            snapshot[0x1A] = 0x20;
            _window.Machine.LoadSnapshot(snapshot);
            // The crash message is a form titled CPU Crash, searched for on the UI thread.
            Spectrum.WaitFor(() => _window.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "CPU Crash")), () => _window.Form.TotalFrameCount);
            long frames = _window.Form.TotalFrameCount;
            Thread.Sleep(200);
            // The frame counter must stand still while the message is up, which shows the fault
            // paused the machine.
            Assert.Equal(frames, _window.Form.TotalFrameCount);
            _window.Ui(() => { Application.OpenForms.Cast<Form>().Single(f => f.Text == "CPU Crash").Close(); return 0; });

            // Mended, the machine runs on from Machine > Run.
            _window.Machine.IoBus.BorderColourIndex = 7;
            _window.Click("runToolStripMenuItem");
            // Five frames show the loop running again.
            _window.WaitFrames(5);
        }

        [Fact]
        public void AWrongFileShowsItsMessageAndExitEndsTheProgram()
        {
            // A second copy of the program is started for the Exit part, since ending the shared
            // window would break every later test.
            string exe = typeof(Form1).Assembly.Location;
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false };
            // Removed so the second copy does not write into this process's sound file.
            start.EnvironmentVariables.Remove("WINMM_OUT");
            string wrongFile = Path.GetTempFileName();
            // A one-byte file is neither a valid tape nor a valid snapshot, so opening it must
            // bring up the error box.
            File.WriteAllBytes(wrongFile, new byte[1]);

            // File > Open > TAP and SNA: the message shows, and after OK the machine runs on.
            foreach (string item in new[] { "tAPToolStripMenuItem", "sNAToolStripMenuItem" })
            {
                // BeginInvoke rather than Invoke, because the file dialog blocks the UI thread
                // until it closes and the test thread must stay free to type the path.
                _window.Form.BeginInvoke(new Action(() => _window.Field<ToolStripMenuItem>(item).PerformClick()));
                // Gives the dialog time to open and take focus before keystrokes are sent.
                Thread.Sleep(2000);
                Xdotool($"type {wrongFile}");
                Xdotool("key Return");
                Spectrum.WaitFor(() => _window.Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == "Error")), () => _window.Form.TotalFrameCount);
                _window.Ui(() => { Application.OpenForms.Cast<Form>().Single(f => f.Text == "Error").Close(); return 0; });
                // Frames still coming after the box closes show that the machine runs on.
                _window.WaitFrames(5);
            }

            using (var program = Process.Start(start))
            {
                // Gives the second copy three seconds to start, after which it must still be
                // running.
                Thread.Sleep(3000);
                Assert.False(program!.HasExited);
                // search --sync blocks until a window with that title exists, and the first id
                // found is used.
                string window = Xdotool("search --sync --name Welrano").Split('\n')[0];

                // File > Open > SNA with a 1-byte file: its message shows and the window stays.
                Xdotool($"mousemove --window {window} 28 10 click 1 sleep 0.5 mousemove --window {window} 61 34 sleep 0.5 mousemove --window {window} 250 34 sleep 0.3 mousemove --window {window} 257 79 sleep 0.3 click 1");
                Thread.Sleep(2000);
                Xdotool($"type {wrongFile}");
                Xdotool("key Return");
                Thread.Sleep(2000);
                Assert.False(program.HasExited);
                // The error box is found by its exact title, and Return then presses its OK.
                Assert.NotEmpty(Xdotool("search --name ^Error$"));
                Xdotool("key Return");
                Thread.Sleep(500);
                // Opens the File menu again and clicks the item that, by the asserts below, must
                // end the process with exit code 0 within 10 seconds.
                Xdotool($"mousemove --window {window} 28 10 click 1");
                Thread.Sleep(500);
                Xdotool($"mousemove --window {window} 61 78 click 1");
                Assert.True(program.WaitForExit(10000));
                Assert.Equal(0, program.ExitCode);
            }
        }

        private static string Xdotool(string arguments)
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // xdotool. The trimmed output holds window ids for search commands and is empty
            // otherwise.
            using (var tool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = tool!.StandardOutput.ReadToEnd();
                tool.WaitForExit();
                return output.Trim();
            }
        }
    }
}
