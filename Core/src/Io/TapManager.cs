/*
 * Turns queued tape blocks into a square wave on EarBit, timed in T-states. LoadTapData or
 * LoadTzxData fills the queue, and Play starts the first block through LoadNextBlock. The caller
 * then feeds elapsed T-states to Update, which counts _pulseTimer down, flips EarBit when it
 * reaches zero and lets AdvanceState add the next pulse length. Standard and turbo blocks pass
 * through Pilot, Sync1, Sync2, Data (two equal pulses per bit, most significant first) and Pause,
 * and then the next block loads; pure tone, pulse sequence and pure data blocks enter partway.
 * GetNextBlock instead hands out raw block bytes and drops the playback state.
 */
using System;
using System.Collections.Generic;

namespace Core.Io
{
    public class TapManager
    {
        /// <summary>
        /// Pilot is also the starting state for any block type not handled by a later branch of
        /// LoadNextBlock.
        /// </summary>
        private enum TapeState { Idle, Pilot, Sync1, Sync2, Data, Pause, PureTone, PulseSequence }

        private TzxBlock? _currentBlock;

        // Timings in T-States (3.5MHz clock)
        private int _pilotLength;
        /// <summary>
        /// Reloaded by LoadNextBlock for each block; _pauseTStates is milliseconds times 3500.
        /// </summary>
        private int _sync1Length;
        private int _sync2Length;
        private int _zeroLength;
        private int _oneLength;
        private int _pauseTStates;

        private TapeState _state = TapeState.Idle;
        /// <summary>
        /// Each edge adds the next length rather than assigning it, so an overshoot past zero
        /// shortens the following pulse and the total timing does not drift.
        /// </summary>
        private int _pulseTimer = 0;
        private int _pilotPulsesRemaining = 0;

        /// <summary>
        /// _bitIndex counts from 7 down to 0 within the byte at _byteIndex;
        /// _pulseCountForCurrentBit is 0 or 1 because each bit is two pulses.
        /// </summary>
        private int _byteIndex = 0;
        private int _bitIndex = 0;
        private int _pulseCountForCurrentBit = 0;

        /// <summary>
        /// IO_Bus copies this into bit 6 of the ULA port read.
        /// </summary>
        public bool EarBit { get; private set; } = false;
        private Queue<TzxBlock> _playQueue = new Queue<TzxBlock>();
        private List<TzxBlock> _tzxBlocks = new List<TzxBlock>();

        public void LoadTapData(byte[] fileData)
        {
            _playQueue.Clear();
            int offset = 0;
            while (offset < fileData.Length)
            {
                // Each TAP record is a 2-byte little-endian length followed by that many bytes:
                // 0x13 0x00 gives a 19-byte block. A trailing odd byte or a length that runs past
                // the end makes the indexing or Array.Copy throw, which leaves the queue partly
                // filled.
                int blockLen = fileData[offset] | (fileData[offset + 1] << 8);
                offset += 2;

                byte[] blockArray = new byte[blockLen];
                Array.Copy(fileData, offset, blockArray, 0, blockLen);
                offset += blockLen;

                // Each record becomes a standard-speed block with a 1000 ms pause, which is
                // 3,500,000 T-states.
                _playQueue.Enqueue(new StandardSpeedBlock
                {
                    DataLength = (ushort)blockLen,
                    Data = blockArray,
                    PauseAfterMs = 1000
                });
            }
        }

        /// <summary>
        /// Replaces the queue but leaves the current block and state as they are.
        /// </summary>
        public void LoadTzxData(List<TzxBlock> blocks)
        {
            _playQueue.Clear();
            foreach (var block in blocks)
            {
                _playQueue.Enqueue(block);
            }
        }

        public void Play()
        {
            // Does nothing while a block is playing or pausing. After Stop, Play starts the next
            // queued block, not the interrupted one.
            if (_playQueue.Count > 0 && _state == TapeState.Idle)
            {
                LoadNextBlock();
            }
        }

        public void Stop()
        {
            _state = TapeState.Idle;
        }

        private void LoadNextBlock()
        {
            if (_playQueue.Count == 0)
            {
                _state = TapeState.Idle;
                return;
            }

            _currentBlock = _playQueue.Dequeue();

            // Fast-forward protection: silently skip informational blocks 
            // that don't contain actual raw audio (like Archive Info / 0x32)
            if (_currentBlock is ArchiveInfoBlock ||
                _currentBlock is TurboSpeedBlock.TextDescriptionBlock ||
                _currentBlock is TurboSpeedBlock.GroupStartBlock ||
                _currentBlock is TurboSpeedBlock.GroupEndBlock)
            {
                // Instantly jump to the next block in the queue without touching T-States!
                LoadNextBlock();
                // Each skipped block adds one level of recursion.
                return;
            }

            // Flush out timers and data cursor from previous block context!
            _byteIndex = 0;
            // Bits are sent most significant first, so the cursor starts at bit 7.
            _bitIndex = 7;
            _pulseCountForCurrentBit = 0;
            // EarBit starts low for each block, so the block's first edge drives it high.
            EarBit = false;

            // Start with the pilot tone by default
            _state = TapeState.Pilot;

            if (_currentBlock is StandardSpeedBlock std)
            {
                // A first byte of 0x00 gets 8063 pilot pulses and anything else gets 3223. At 2168
                // T-states each, that is about 4.99 s versus 2.0 s.
                bool isHeader = std.Data.Length > 0 && std.Data[0] == 0x00;
                _pilotPulsesRemaining = isHeader ? 8063 : 3223;

                _pilotLength = 2168;
                _sync1Length = 667;
                _sync2Length = 735;
                _zeroLength = 855;
                _oneLength = 1710;
                // PauseAfterMs is a ushort, so the product peaks at 65535 * 3500 = 229,372,500,
                // which fits in an int.
                _pauseTStates = std.PauseAfterMs * 3500;
            }
            else if (_currentBlock is TurboSpeedBlock turbo)
            {
                // If this is a labeled Turbo block containing actual audio data, 
                // we MUST prime the pilot tone so the ROM's arrival check passes!
                _pilotPulsesRemaining = turbo.PilotToneLength;
                _pilotLength = turbo.PilotPulseLength;
                _sync1Length = turbo.SyncFirstPulseLength;
                _sync2Length = turbo.SyncSecondPulseLength;
                _zeroLength = turbo.ZeroBitPulseLength;
                _oneLength = turbo.OneBitPulseLength;
                _pauseTStates = turbo.PauseAfterMs * 3500;
            }
            else if (_currentBlock is TurboSpeedBlock.PauseBlock pause)
            {
                if (pause.PauseDurationMs == 0)
                {
                    // In TZX format, a pause of 0ms is a reliable 'Stop Tape' command!
                    Stop();
                    return;
                }
                // The timer is assigned rather than added to, so the pause starts fresh; when it
                // expires, the Pause case loads the next block.
                _state = TapeState.Pause;
                _pauseTStates = pause.PauseDurationMs * 3500;
                _pulseTimer = _pauseTStates;
                return;
            }
            else if (_currentBlock is TurboSpeedBlock.PureToneBlock pureTone)
            {
                _state = TapeState.PureTone;
                // A PulseCount of 0 still plays one pulse: the first edge decrements the count to
                // -1, which is not above zero, and the next block loads.
                _pilotPulsesRemaining = pureTone.PulseCount;
                _pilotLength = pureTone.PulseLength;
                _pulseTimer = _pilotLength;
                return;
            }
            else if (_currentBlock is TurboSpeedBlock.PulseSequenceBlock seq)
            {
                _state = TapeState.PulseSequence;
                _sequencePulses = seq.Pulses;
                _sequenceIndex = 0;
                if (_sequencePulses.Length > 0)
                {
                    _pulseTimer = _sequencePulses[_sequenceIndex];
                }
                else
                {
                    _state = TapeState.Idle; // Guard against empty blocks causing infinite loop!
                    LoadNextBlock();
                }
                return;
            }
            else if (_currentBlock is TurboSpeedBlock.PureDataBlock dataBlock)
            {
                // Pure data has no pilot or sync, so it goes straight to Data. Its first bit
                // length is added to whatever _pulseTimer holds, carrying over the previous
                // block's overshoot.
                _zeroLength = dataBlock.ZeroBitPulseLength;
                _oneLength = dataBlock.OneBitPulseLength;
                _pauseTStates = dataBlock.PauseAfterMs * 3500;

                if (dataBlock.Data.Length == 0)
                {
                    _state = TapeState.Pause;
                    _pulseTimer = _pauseTStates;
                    return;
                }

                _state = TapeState.Data;
                _byteIndex = 0;
                _bitIndex = 7;
                _pulseCountForCurrentBit = 0; // Important: Reset bit toggle counter for new block!
                CalculateNextDataPulse();

                return;
            }

            // Standard and turbo blocks start the pilot here with the timer assigned, which drops
            // any earlier overshoot. A block type not matched above keeps the previous block's
            // timings.
            _pulseTimer = _pilotLength;
        }

        // Call this from the Z80 main loop with t-states elapsed
        public void Update(int tStatesElapsed)
        {
            // At most one edge per call: if one step spans more than a pulse, the timer is still
            // at or below zero after AdvanceState and the next call fires again.
            if (_state == TapeState.Idle) return;

            _pulseTimer -= tStatesElapsed;

            if (_pulseTimer <= 0)
            {
                EarBit = !EarBit; // Flip the hardware bit!
                AdvanceState();
            }
        }

        private void AdvanceState()
        {
            switch (_state)
            {
                case TapeState.Pilot:
                    // With N pilot pulses, N edges occur before Sync1, and the last one starts the
                    // Sync1 timer.
                    _pilotPulsesRemaining--;
                    if (_pilotPulsesRemaining > 0)
                    {
                        _pulseTimer += _pilotLength;
                    }
                    else
                    {
                        _state = TapeState.Sync1;
                        _pulseTimer += _sync1Length;
                    }
                    break;

                case TapeState.Sync1:
                    _state = TapeState.Sync2;
                    _pulseTimer += _sync2Length;
                    break;

                case TapeState.Sync2:
                    // A block with no bytes skips Data and goes straight to its pause.
                    var dataForSync2 = ExtractDataFromBlock(_currentBlock!);
                    if (dataForSync2.Length == 0)
                    {
                        _state = TapeState.Pause;
                        _pulseTimer += _pauseTStates;
                    }
                    else
                    {
                        _state = TapeState.Data;
                        CalculateNextDataPulse();
                    }
                    break;

                case TapeState.Data:
                    // The first edge of a bit re-adds the same length because _bitIndex has not
                    // moved; the second edge moves on to the next bit.
                    _pulseCountForCurrentBit++;
                    if (_pulseCountForCurrentBit < 2)
                    {
                        CalculateNextDataPulse();
                    }
                    else
                    {
                        _pulseCountForCurrentBit = 0;
                        _bitIndex--;

                        var dataBytes = ExtractDataFromBlock(_currentBlock!);

                        byte usedBits = 8;
                        // A UsedBitsInLastByte of 0 counts as 8.
                        if (_currentBlock is TurboSpeedBlock turbo && turbo.UsedBitsInLastByte > 0)
                            usedBits = turbo.UsedBitsInLastByte;
                        if (_currentBlock is TurboSpeedBlock.PureDataBlock pure && pure.UsedBitsInLastByte > 0)
                            usedBits = pure.UsedBitsInLastByte;

                        // With usedBits 6, the last byte plays bits 7 to 2; after bit 2, _bitIndex
                        // becomes 1, which is below 8 - 6 = 2, so the block ends. With usedBits 8,
                        // it ends when _bitIndex reaches -1.
                        bool isEndOfBlock = (_byteIndex == dataBytes.Length - 1) && (_bitIndex < (8 - usedBits));

                        if (isEndOfBlock)
                        {
                            _state = TapeState.Pause;
                            _pulseTimer += _pauseTStates;
                        }
                        else
                        {
                            // After bit 0, the cursor moves to bit 7 of the next byte.
                            if (_bitIndex < 0)
                            {
                                _bitIndex = 7;
                                _byteIndex++;

                                if (_byteIndex >= dataBytes.Length)
                                {
                                    _state = TapeState.Pause;
                                    _pulseTimer += _pauseTStates;
                                    break;
                                }
                            }
                            CalculateNextDataPulse();
                        }
                    }
                    break;

                case TapeState.Pause:
                    // The edge that ends the pause also flips EarBit. With an empty queue,
                    // LoadNextBlock leaves the deck Idle and Update stops counting.
                    _state = TapeState.Idle;
                    LoadNextBlock();
                    break;

                case TapeState.PureTone:
                    // Works like Pilot, but the next block loads instead of a sync.
                    _pilotPulsesRemaining--;
                    if (_pilotPulsesRemaining > 0)
                    {
                        _pulseTimer += _pilotLength;
                    }
                    else
                    {
                        _state = TapeState.Idle;
                        LoadNextBlock(); // Proceed seamlessly to the next TZX block
                    }
                    break;

                case TapeState.PulseSequence:
                    // LoadNextBlock timed entry 0, so each edge here moves on to entries 1 and up.
                    _sequenceIndex++;
                    if (_sequenceIndex < _sequencePulses.Length)
                    {
                        _pulseTimer += _sequencePulses[_sequenceIndex];
                    }
                    else
                    {
                        _state = TapeState.Idle;
                        LoadNextBlock(); // Seamless carry-over to the next block!
                    }
                    break;
            }
        }
        /// <summary>
        /// Adds the length of the current bit. On a standard block a 1 takes 1710 and a 0 takes
        /// 855, so the byte 0x80 lasts 2*1710 + 7*2*855 = 15,390 T-states. Out-of-range cursors
        /// fall into the pause.
        /// </summary>
        private void CalculateNextDataPulse()
        {
            byte[] dataBytes = ExtractDataFromBlock(_currentBlock!);
            if (dataBytes.Length == 0 || _byteIndex >= dataBytes.Length)
            {
                _state = TapeState.Pause;
                _pulseTimer += _pauseTStates;
                return;
            }

            bool bit = (dataBytes[_byteIndex] & (1 << _bitIndex)) != 0;
            _pulseTimer += bit ? _oneLength : _zeroLength;
        }

        public bool HasBlocks
        {
            get
            {
                // The tape is actively running if there is a block in the queue...
                // OR if the current active block has not reached the idle/pause state yet!
                return _playQueue.Count > 0 ||
                      (_currentBlock != null && _state != TapeState.Idle && _state != TapeState.Pause);
            }
        }
        /// <summary>
        /// Pulse lengths of the current PulseSequence block, and the index of the pulse now being
        /// timed.
        /// </summary>
        private ushort[] _sequencePulses = Array.Empty<ushort>();
        private int _sequenceIndex = 0;

        /// <summary>
        /// Only the three data-carrying types yield bytes. All others give an empty array, which
        /// the Sync2 and Data paths and GetNextBlock treat as having no data.
        /// </summary>
        private byte[] ExtractDataFromBlock(TzxBlock block)
        {
            if (block is StandardSpeedBlock std) return std.Data;
            if (block is TurboSpeedBlock turbo) return turbo.Data;
            if (block is TurboSpeedBlock.PureDataBlock pure) return pure.Data;
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Returns the bytes of the next block with data and leaves the deck Idle with no current
        /// block. A block caught mid-play is returned whole, from byte 0. A block already in Pause
        /// counts as done, so the queue is read. Returns null when no data block remains.
        /// </summary>
        public byte[]? GetNextBlock()
        {
            if (_currentBlock != null && _state != TapeState.Idle && _state != TapeState.Pause)
            {
                var chunk = ExtractDataFromBlock(_currentBlock);
                _state = TapeState.Idle;
                _currentBlock = null;
                // A current block with empty data falls through to the queue.
                if (chunk.Length > 0) return chunk;
            }

            _state = TapeState.Idle;
            _currentBlock = null;

            // Blocks without data (descriptions, archive info, groups, pauses) are passed over, as
            // playback passes them over.
            while (_playQueue.Count > 0)
            {
                var data = ExtractDataFromBlock(_playQueue.Dequeue());
                if (data.Length > 0) return data;
            }
            return null;
        }
    }
}
