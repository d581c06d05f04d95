/*
 * Hosts the emulator in a Windows Forms window. OnLoad fills the Included menus from embedded
 * resources, then builds a BeeperDevice and a SpectrumMachine, loads five ROM images and starts
 * the machine. The machine raises frame, stats and crash events from its own thread, and each
 * handler passes its UI work to the UI thread with BeginInvoke; the frame handler also polls the
 * gamepad before that hand-off. Each frame is copied into a new 32-bit bitmap, which OnPaint
 * scales with nearest-neighbour sampling into a centred, letterboxed rectangle. Key events clear
 * or set bits in the machine's keyboard row bytes. Menu handlers that open a dialog or load data
 * pause the machine first and resume it in a finally block.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Vortice.XInput;
using Core;
using Core.Interfaces;
using Core.Io;

namespace Desktop
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Null until InitializeEmulator runs. The public properties below use null-conditional
        /// access, so before then they return null or zero.
        /// </summary>
        private SpectrumMachine? _machine;
        /// <summary>
        /// Audio device handed to the SpectrumMachine constructor.
        /// </summary>
        private BeeperDevice? _beeper;
        /// <summary>
        /// Single debugger window. It is reused while open and created again once it has been
        /// disposed.
        /// </summary>
        private DebuggerForm? _debugger;
        /// <summary>
        /// Latest finished frame. Only UpdateScreenBitmap replaces it, on the UI thread, and
        /// OnPaint clears the window to black while it is null.
        /// </summary>
        private Bitmap? _screenBitmap;

        /// <summary>
        /// Follows the Play/Stop toggle in playTapeToolStripMenuItem_Click, set true on Play and
        /// false on Stop.
        /// </summary>
        private bool tapePlaying;


        // Forwards the breakpoint to the emulated machine
        public ushort? Breakpoint
        {
            // Returns null both when no breakpoint is set and when the machine does not exist yet.
            get => _machine?.Breakpoint;
            // Writes made before the machine exists are dropped without error.
            set { if (_machine != null) _machine.Breakpoint = value; }
        }

        /// <summary>
        /// These three stats read straight through to the machine and report 0 until it exists.
        /// </summary>
        public long TotalFrameCount => _machine?.TotalFrameCount ?? 0;
        public double FramesPerSecond => _machine?.FramesPerSecond ?? 0.0;
        public double FrameTime => _machine?.FrameTime ?? 0.0;


        /// <summary>
        /// Holds the designer title so the stats handler can rebuild the title each time instead of
        /// appending to the text already shown.
        /// </summary>
        private string _baseTitle = "";

        public Form1()
        {
            InitializeComponent();
            // Double buffering stops the per-frame Invalidate from flickering. ResizeRedraw
            // repaints the whole client area on resize, so OnPaint recomputes the scaling.
            this.DoubleBuffered = true;
            this.ResizeRedraw = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
          
            // In the designer nothing is loaded or started, so no ROM files or emulator thread are
            // touched.
            if (!DesignMode)
            {
                // The menus are filled before the emulator starts, so they exist even when
                // initialization fails and shows its error box.
                PopulateIncludedTapsMenu();
                InitializeEmulator();
            }
        }

        private void InitializeEmulator()
        {
            try
            {
                // The title is captured here, after InitializeComponent has set it, so it holds
                // the designer text.
                _baseTitle = this.Text;

                _beeper = new BeeperDevice();
                _machine = new SpectrumMachine(_beeper);

                // Handlers are attached before Start so that no frame or stats event from the new
                // machine is raised unobserved.
                _machine.OnFrameReady += Machine_OnFrameReady;
                _machine.OnStatsUpdated += Machine_OnStatsUpdated;
                _machine.OnMachineCrashed += Machine_OnMachineCrashed;

                // Reflect the machine's option values in the menu
                fastLoadToolStripMenuItem.Checked = _machine.EnableFastLoad;
                // The checkmarks copy the machine's own defaults and override the Checked values
                // set in the designer.
                HighSpeedToolStripMenuItem.Checked = _machine.HighSpeedMode;

                // Load ROMs
                _machine.LoadRom(RomLoader.Load("plus3-0.rom"), 0);
                // The ROM images fill slots 0 to 3 and the 48K image fills slot 4. All of them are
                // loaded before Start.
                _machine.LoadRom(RomLoader.Load("plus3-1.rom"), 1);
                _machine.LoadRom(RomLoader.Load("plus3-2.rom"), 2);
                _machine.LoadRom(RomLoader.Load("plus3-3.rom"), 3);
                _machine.LoadRom(RomLoader.Load("48.rom"), 4);
                // If any RomLoader.Load or LoadRom call throws, Start is never reached and only
                // the catch below runs.
                _machine.Start();
            }
            catch (System.Exception ex)
            {
                // Only the exception message is shown. The machine object stays assigned but is
                // not started.
                MessageBox.Show("Failed to initialize emulator:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on the emulator thread once per finished frame.
        /// </summary>
        private void Machine_OnFrameReady(int[] pixels)
        {
            // Poll Gamepad on the emulator thread (but immediately hand off the UI to the main thread)
            PollGamepad();

            // BeginInvoke queues the work without blocking the emulator thread. The pixels array
            // is read later, when the UI thread runs the delegate.
            this.BeginInvoke((MethodInvoker)(() =>
            {
                UpdateScreenBitmap(pixels);
                this.Invalidate();
            }));
        }

        // Receives stats from the Core and updates the window title
        private void Machine_OnStatsUpdated(double fps, bool hasTape)
        {
            this.BeginInvoke((MethodInvoker)(() =>
            {
                // With a base title "T", fps 50 and no tape, this gives "T - FPS: 50.0 - Tape
                // Loaded: False".
                this.Text = $"{_baseTitle} - FPS: {fps:F1} - Tape Loaded: {hasTape}";
            }));
        }

        private void Machine_OnMachineCrashed(string errorMessage)
        {
            this.BeginInvoke((MethodInvoker)(() =>
            {
                // Queued asynchronously, so the emulator thread that reported the crash does not
                // wait for the dialog to close.
                MessageBox.Show(errorMessage, "CPU Crash", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }));
        }

        private void UpdateScreenBitmap(int[] pixels)
        {
            // Create a new bitmap from the unmanaged/managed memory array the CPU gave us
            Bitmap bmp = new Bitmap(ULA.ScreenWidth, ULA.ScreenHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Locking write-only gives direct access to the bitmap's pixel buffer in the same
            // 32bpp ARGB format the array uses.
            var bmpData = bmp.LockBits(new Rectangle(0, 0, ULA.ScreenWidth, ULA.ScreenHeight),
                                       System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                       bmp.PixelFormat);

            // Copies pixels.Length 32-bit values in one run from Scan0. In a 32bpp format each row
            // is Width times 4 bytes, so rows have no padding and the flat array maps row by row
            // onto the bitmap.
            Marshal.Copy(pixels, 0, bmpData.Scan0, pixels.Length);
            // The bits must be unlocked before the bitmap can be drawn.
            bmp.UnlockBits(bmpData);

            // Dispose old bitmap to save memory
            _screenBitmap?.Dispose();
            // Both the disposal and the swap run on the UI thread, as does OnPaint, so a paint
            // never sees the old bitmap after it has been disposed.
            _screenBitmap = bmp;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Before the first frame arrives the window is simply black.
            if (_screenBitmap == null)
            {
                e.Graphics.Clear(Color.Black);
                return;
            }

            // 1. Calculate aspect-ratio preserved scaling
            float scaleX = (float)ClientSize.Width / _screenBitmap.Width;
            float scaleY = (float)ClientSize.Height / _screenBitmap.Height;
            // Picking the smaller factor keeps the aspect ratio. Example: a 320x240 bitmap in a
            // 738x608 client gives scaleX 2.306 and scaleY 2.533, so scale is 2.306, the image is
            // 738x553 and it sits 27 pixels down.
            float scale = Math.Min(scaleX, scaleY); // Keep aspect ratio

            // The cast truncates, so the drawn size never exceeds the client area.
            int destW = (int)(_screenBitmap.Width * scale);
            int destH = (int)(_screenBitmap.Height * scale);

            // 2. Center the image in the window
            int destX = (ClientSize.Width - destW) / 2;
            // Integer division rounds down, so an odd leftover pixel ends up on the right or
            // bottom edge.
            int destY = (ClientSize.Height - destH) / 2;

            // 3. Set the scaling algorithm (Nearest Neighbor = crisp pixels)
            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            // Nearest-neighbour keeps each emulated pixel a sharp block. Half pixel offset aligns
            // sampling with pixel centres so the edge rows and columns are drawn whole.
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            // 4. Clear background to black (for letterboxing/pillarboxing)
            e.Graphics.Clear(Color.Black);

            // Draw the emulator screen
            e.Graphics.DrawImage(_screenBitmap, destX, destY, destW, destH);
        }


        // ---------------------------------------------
        // KEYBOARD INPUT HANDLING
        // ---------------------------------------------

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The key is applied to the matrix before the base class raises KeyDown to any other
            // listeners.
            HandleKey(e.KeyCode, true);
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            HandleKey(e.KeyCode, false);
            base.OnKeyUp(e);
        }

        private void HandleKey(Keys key, bool isPressed)
        {
            // Each case maps a host key to a row and bit of the eight keyboard row bytes; keys
            // with no case are ignored. Cursor keys and Backspace set two bits, Caps Shift plus a
            // digit, on both press and release.
            switch (key)
            {
                // Row 0 (0xFE) - CAPS, Z, X, C, V
                case Keys.ShiftKey: UpdateMatrix(0, 0, isPressed); break;
                case Keys.Z: UpdateMatrix(0, 1, isPressed); break;
                case Keys.X: UpdateMatrix(0, 2, isPressed); break;
                case Keys.C: UpdateMatrix(0, 3, isPressed); break;
                case Keys.V: UpdateMatrix(0, 4, isPressed); break;

                // Row 1 (0xFD) - A, S, D, F, G
                case Keys.A: UpdateMatrix(1, 0, isPressed); break;
                case Keys.S: UpdateMatrix(1, 1, isPressed); break;
                case Keys.D: UpdateMatrix(1, 2, isPressed); break;
                case Keys.F: UpdateMatrix(1, 3, isPressed); break;
                case Keys.G: UpdateMatrix(1, 4, isPressed); break;

                // Row 2 (0xFB) - Q, W, E, R, T
                case Keys.Q: UpdateMatrix(2, 0, isPressed); break;
                case Keys.W: UpdateMatrix(2, 1, isPressed); break;
                case Keys.E: UpdateMatrix(2, 2, isPressed); break;
                case Keys.R: UpdateMatrix(2, 3, isPressed); break;
                case Keys.T: UpdateMatrix(2, 4, isPressed); break;

                // Row 3 (0xF7) - 1, 2, 3, 4, 5
                case Keys.D1: UpdateMatrix(3, 0, isPressed); break;
                case Keys.D2: UpdateMatrix(3, 1, isPressed); break;
                case Keys.D3: UpdateMatrix(3, 2, isPressed); break;
                case Keys.D4: UpdateMatrix(3, 3, isPressed); break;
                case Keys.D5: UpdateMatrix(3, 4, isPressed); break;

                // Row 4 (0xEF) - 0, 9, 8, 7, 6
                case Keys.D0: UpdateMatrix(4, 0, isPressed); break;
                case Keys.D9: UpdateMatrix(4, 1, isPressed); break;
                case Keys.D8: UpdateMatrix(4, 2, isPressed); break;
                case Keys.D7: UpdateMatrix(4, 3, isPressed); break;
                case Keys.D6: UpdateMatrix(4, 4, isPressed); break;

                // Row 5 (0xDF) - P, O, I, U, Y
                case Keys.P: UpdateMatrix(5, 0, isPressed); break;
                case Keys.O: UpdateMatrix(5, 1, isPressed); break;
                case Keys.I: UpdateMatrix(5, 2, isPressed); break;
                case Keys.U: UpdateMatrix(5, 3, isPressed); break;
                case Keys.Y: UpdateMatrix(5, 4, isPressed); break;

                // Row 6 (0xBF) - ENTER, L, K, J, H
                case Keys.Enter: UpdateMatrix(6, 0, isPressed); break;
                case Keys.L: UpdateMatrix(6, 1, isPressed); break;
                case Keys.K: UpdateMatrix(6, 2, isPressed); break;
                case Keys.J: UpdateMatrix(6, 3, isPressed); break;
                case Keys.H: UpdateMatrix(6, 4, isPressed); break;

                // Row 7 (0x7F) - SPACE, SYM SHIFT, M, N, B
                case Keys.Space: UpdateMatrix(7, 0, isPressed); break;
                case Keys.ControlKey: UpdateMatrix(7, 1, isPressed); break;
                case Keys.M: UpdateMatrix(7, 2, isPressed); break;
                case Keys.N: UpdateMatrix(7, 3, isPressed); break;
                case Keys.B: UpdateMatrix(7, 4, isPressed); break;

                // --- COMMON MODERN MAPPINGS ---

                // Cursor Keys map to Caps Shift + Sinclair Keys
                case Keys.Left: UpdateMatrix(0, 0, isPressed); UpdateMatrix(3, 4, isPressed); break; // Caps + 5 (Left)
                case Keys.Down: UpdateMatrix(0, 0, isPressed); UpdateMatrix(4, 4, isPressed); break; // Caps + 6 (Down)
                case Keys.Up: UpdateMatrix(0, 0, isPressed); UpdateMatrix(4, 3, isPressed); break;   // Caps + 7 (Up)
                case Keys.Right: UpdateMatrix(0, 0, isPressed); UpdateMatrix(4, 2, isPressed); break;// Caps + 8 (Right)

                // Backspace maps to Caps Shift + 0 (Delete)
                case Keys.Back: UpdateMatrix(0, 0, isPressed); UpdateMatrix(4, 0, isPressed); break;
            }
        }

        /// <summary>
        /// Clears or sets a specific bit in the IoBus keyboard rows.
        /// </summary>
        private void UpdateMatrix(int row, int col, bool isPressed)
        {
            // The bits are active-low. Pressing row 3, column 4 clears bit 4: 0xFF & ~0x10 = 0xEF.
            // Releasing ORs 0x10 back in to restore 0xFF.
            if (isPressed)
            {
                // 0 means pressed in ZX Spectrum logic
                _machine.IoBus.KeyboardRows[row] &= (byte)~(1 << col);
            }
            else
            {
                // 1 means released
                _machine.IoBus.KeyboardRows[row] |= (byte)(1 << col);
            }
        }

        // ---------------------------------------------
        // UI BUTTON HANDLERS
        // ---------------------------------------------


        private void spectrum48KToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The two model items act as a radio pair: each click checks one and unchecks the
            // other before the machine switches model.
            spectrum48KToolStripMenuItem.Checked = true;
            spectrum128KPlus2AToolStripMenuItem.Checked = false;
            _machine.SetMachineModel(Core.MachineModel.Spectrum48K);
        }

        private void spectrum128KPlus2AToolStripMenuItem_Click(object sender, EventArgs e)
        {
            spectrum48KToolStripMenuItem.Checked = false;
            spectrum128KPlus2AToolStripMenuItem.Checked = true;
            _machine.SetMachineModel(Core.MachineModel.SpectrumPlus2A);
        }

        /// <summary>
        /// Run, Pause and Reset call the matching machine methods with no change to the menu.
        /// </summary>
        private void btnRun_Click(object sender, EventArgs e) => _machine.Resume();
        private void btnPause_Click(object sender, EventArgs e) => _machine.Pause();
        private void btnReset_Click(object sender, EventArgs e) => _machine.Reset();
        /// <summary>
        /// Environment.Exit ends the whole process at once, emulator thread included, without the
        /// normal form-closing sequence.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e) => Environment.Exit(0);

        /// <summary>
        /// Steps the CPU by calling Cpu.Step directly on the UI thread.
        /// </summary>
        private void btnStep_Click(object sender, EventArgs e)
        {
            // Single stepping requires the machine to be paused
            _machine.Cpu.Step();
        }

        private void btnHighSpeedToggle_Click(object sender, EventArgs e)
        {
            // Toggle the visual checkmark
            HighSpeedToolStripMenuItem.Checked = !HighSpeedToolStripMenuItem.Checked;

            // Update the core machine property
            _machine.HighSpeedMode = HighSpeedToolStripMenuItem.Checked;
        }

        private void fastLoadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Toggle the visual checkmark
            fastLoadToolStripMenuItem.Checked = !fastLoadToolStripMenuItem.Checked;

            // Update the core machine property
            _machine.EnableFastLoad = fastLoadToolStripMenuItem.Checked;
        }

        private void playTapeToolStripMenuItem_Click(object sender, EventArgs e)
        {

            // The menu text itself records the tape state: "Play Tape" means stopped, so a click
            // plays the tape and the text changes to "Stop Tape".
            if (playTapeToolStripMenuItem.Text == "Play Tape")
            {
                playTapeToolStripMenuItem.Text = "Stop Tape";
                _machine.TapeDeck.Play();
                tapePlaying = true;
            }
            else
            {
                playTapeToolStripMenuItem.Text = "Play Tape";
                _machine.TapeDeck.Stop();
                tapePlaying = false;
            }

        }
        private void loadTAPToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Paused before the modal dialog opens so the emulator does not run on while the user
            // browses.
            _machine.Pause();
            // The machine is paused while the modal dialog is open and resumed afterwards, whether
            // or not a file was chosen and whether or not it loads.
            try
            {
                using (OpenFileDialog openFileDialog = new OpenFileDialog())
                {
                    openFileDialog.Filter = "Spectrum TAP Files|*.tap";
                    // On Cancel nothing is read, but the finally block still resumes.
                    if (openFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        byte[] data = File.ReadAllBytes(openFileDialog.FileName);
                        // Read and load errors, including unreadable files, end in the catch
                        // below, and the machine resumes afterwards.
                        _machine.TapeDeck.LoadTapData(data);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _machine.Resume();
            }
        }



        /// <summary>
        /// Builds the Included submenus from embedded resource names. A name containing
        /// "Desktop.ROMS.TAP." and ending in .tap goes under TAP, and likewise for Snapshot/.sna
        /// and TZX/.tzx. Contains is case-sensitive, while the extension check ignores case.
        /// </summary>
        private void PopulateIncludedTapsMenu()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();

            foreach (var resourceName in resourceNames)
            {
                // Check if this resource is inside our ROMS\TAP folder
                if (resourceName.Contains("Desktop.ROMS.TAP.") && resourceName.EndsWith(".TAP", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Extract just the file name for the menu display text (e.g., "Arkanoid")
                    var parts = resourceName.Split('.');
                    // For "Desktop.ROMS.TAP.Arkanoid.tap", splitting on dots gives [...,
                    // "Arkanoid", "tap"], so the label is "Arkanoid". Only the segment just before
                    // the extension is used.
                    string fileName = parts[parts.Length - 2]; // The part right before "tap"

                    var menuItem = new ToolStripMenuItem(fileName);

                    // We store the FULL embedded resource path in the Tag property so we can easily grab it later!
                    menuItem.Tag = resourceName;
                    // The full resource name stays in Tag. All three kinds share this handler,
                    // which chooses a loader from the name's extension.
                    menuItem.Click += IncludedTapMenuItem_Click;

                    // Add it directly into the "Included" dropdown menu
                    tAPToolStripMenuItem1.DropDownItems.Add(menuItem);

                }

                // Check for Snapshot files (.sna)
                if (resourceName.Contains("Desktop.ROMS.Snapshot.") &&
                    resourceName.EndsWith(".sna", StringComparison.OrdinalIgnoreCase))
                {
                    var parts = resourceName.Split('.');
                    string fileName = parts[parts.Length - 2];

                    var menuItem = new ToolStripMenuItem(fileName);
                    menuItem.Tag = resourceName;
                    menuItem.Click += IncludedTapMenuItem_Click;

                    // Add to the dedicated SNA dropdown
                    SNAPToolStripMenuItem1.DropDownItems.Add(menuItem);
                }

                if (resourceName.Contains("Desktop.ROMS.TZX.") &&
                     resourceName.EndsWith(".TZX", StringComparison.OrdinalIgnoreCase))
                {
                    // Extract the game name (e.g., "Arkanoid")
                    var parts = resourceName.Split('.');
                    string fileName = parts[parts.Length - 2];

                    var menuItem = new ToolStripMenuItem(fileName);
                    menuItem.Tag = resourceName;
                    menuItem.Click += IncludedTapMenuItem_Click;

                    // Add to the dedicated TZX dropdown
                    TZXToolStripMenuItem1.DropDownItems.Add(menuItem);
                }
            }
        }

        private void IncludedTapMenuItem_Click(object? sender, EventArgs e)
        {
            // The pattern test requires a menu item whose Tag is a string. Otherwise the method
            // returns without pausing.
            if (sender is ToolStripMenuItem menuItem && menuItem.Tag is string resourceName)
            {
                _machine.Pause();

                try
                {
                    using (Stream? stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    {
                        // A missing resource is turned into an exception so it reaches the same
                        // error box and resume path as load failures.
                        if (stream == null)
                            throw new Exception("Could not find embedded resource: " + resourceName);

                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The entire resource is copied into a byte array, since each loader
                            // below takes a complete buffer.
                            stream.CopyTo(ms);
                            byte[] buffer = ms.ToArray();

                            // The extension tests ignore case, so names ending in ".TAP" or ".TZX"
                            // match too. A name matching none of the three is read and then
                            // ignored.
                            if (resourceName.EndsWith(".tap", StringComparison.OrdinalIgnoreCase))
                            {
                                _machine.TapeDeck.LoadTapData(buffer);
                            }
                            else if (resourceName.EndsWith(".sna", StringComparison.OrdinalIgnoreCase))
                            {
                                _machine.LoadSnapshot(buffer);
                            }
                            else if (resourceName.EndsWith(".tzx", StringComparison.OrdinalIgnoreCase))
                            {
                                // 1. Parse the binary array into our advanced TZX structures
                                var parsedBlocks = Core.Io.TzxParser.Parse(buffer);

                                // 2. Hand the parsed blocks to the TapeDeck
                                _machine.TapeDeck.LoadTzxData(parsedBlocks);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to load built-in resource:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on success, on a missing resource and on a parse failure alike.
                    _machine.Resume();
                }
            }
        }

        private void openDebuggerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Open the debugger window
            if (_debugger == null || _debugger.IsDisposed)
            {
                // The debugger gets the CPU, the memory and this form, whose public Breakpoint and
                // frame stats properties read through to the machine.
                _debugger = new DebuggerForm(_machine.Cpu, _machine.Memory, this);
                _debugger.Show();
            }
            else
            {
                _debugger.BringToFront();
            }
        }

        private void openSNAToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _machine.Pause();
            try
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    // Only *.sna files are offered by the filter.
                    ofd.Filter = "Snapshot Files (sna,z80)|*.sna";
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        byte[] data = File.ReadAllBytes(ofd.FileName);
                        // The snapshot is applied while the machine is paused; the finally block
                        // then resumes it from the loaded state.
                        _machine.LoadSnapshot(data);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _machine.Resume();
            }
        }

        private void SaveSNAMenuItem_Click(object sender, EventArgs e)
        {
            _machine.Pause(); // Freeze the emulator while we handle the file dialog
            try
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Spectrum SNA Files|*.sna";
                    if (sfd.ShowDialog() == DialogResult.OK)
                    {
                        // Only the path is handed over; the machine builds and writes the file
                        // itself while paused.
                        _machine.SaveSnapshot(sfd.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _machine.Resume(); // Resume execution
            }
        }

        private void PollGamepad()
        {
            // Only controller slot 0 is read. It runs once per frame on the emulator thread. When
            // GetState fails, as with no controller present, the Kempston state is cleared to 0.
            if (XInput.GetState(0, out State state))
            {
                // Kempston bits are active-high, the opposite of the keyboard rows. D-pad Up plus
                // A gives 0x08 | 0x10 = 0x18.
                byte kempstonState = 0;

                // Map Xbox buttons to the Kempston joystick format
                // 1 = Pressed, 0 = Released
                if (state.Gamepad.Buttons.HasFlag(GamepadButtons.DPadRight)) kempstonState |= 0x01;
                if (state.Gamepad.Buttons.HasFlag(GamepadButtons.DPadLeft)) kempstonState |= 0x02;
                if (state.Gamepad.Buttons.HasFlag(GamepadButtons.DPadDown)) kempstonState |= 0x04;
                if (state.Gamepad.Buttons.HasFlag(GamepadButtons.DPadUp)) kempstonState |= 0x08;

                // Map the 'A' button to Action/Fire
                if (state.Gamepad.Buttons.HasFlag(GamepadButtons.A)) kempstonState |= 0x10;

                // Update the emulator core!
                _machine.IoBus.KempstonState = kempstonState;
            }
            else
            {
                // If the controller is unplugged, ensure no buttons are accidentally pressed
                _machine.IoBus.KempstonState = 0;
            }
        }
    }
}
