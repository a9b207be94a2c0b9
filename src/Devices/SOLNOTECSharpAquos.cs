using SOLNOTEC.BaseClass;
using SOLNOTEC.BaseClass.EntityModel;
using SOLNOTEC.BaseClass.EntityModel.AV;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Controls a SHARP AQUOS display over a line-based text protocol: commands are queued
    /// and framed as <c>&lt;ID&gt;&lt;value&gt;&lt;CR&gt;</c>, each is paired with the panel's
    /// response, and the panel is polled to track availability.
    /// </summary>
    public class SOLNOTECSharp : IDisposable
    {
        // protocol-level ack/error literals (wire text, not lookup keys)
        public const string cOK = "OK";
        public const string cERR = "ERR";
        /// <summary>
        /// Exactly four characters, so frame() sends it unpadded. process() treats a reply as a
        /// status value only when the pending command ends with this text.
        /// </summary>
        public const string cQuery = "????";

        // command IDs and values
        internal const string cPower = "POWR";
        internal const string cVolume = "VOLM";
        internal const string cMute = "MUTE";
        internal const string cInput = "IAVD";
        internal const string cTVInput = "ITVD";
        internal const string cPowerOnEnable = "RSPW";
        internal const string cOn = "1";
        internal const string cOff = "0";
        /// <summary>
        /// Mute uses 1 for on and 2 for off, not the 1/0 pair used by power. apply() reads the mute
        /// query back on the same 1/2 scale.
        /// </summary>
        internal const string cMuteOff = "2";

        // Event handlers
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onSend; // invoked with the framed command text
        public Action<string, string> onValue; // (command id, value) on every status reply
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        // Display capability
        SharpDisplay displayDevice;

        // enabled
        bool isEnabled = true;

        // polling
        int polling = 30; // default to 30 seconds

        // locks
        object stateLock = new object();
        object responseLock = new object();

        // wire & response state
        PCQueue<string> queue; // serialized TX queue
        /// <summary>
        /// Held without the trailing CR and the value's padding, so it can be compared with a
        /// trimmed echo line. Guarded by responseLock.
        /// </summary>
        string pendingCommand; // framed command awaiting (or in) its response
        bool responded; // pendingCommand has been paired with a response
        SOLNOTECTimer initTimer; // init connect/retry
        bool initialized; // initialized
        readonly StringBuilder rxBuffer = new StringBuilder();
        /// <summary>
        /// Keys are the uppercased four-character IDs, and values are the reply text as received.
        /// </summary>
        readonly Dictionary<string, string> lastValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        SOLNOTECTimer repeatTimer; // hold repeat
        int repeatCount; // hold repeat counter
        SOLNOTECPolling poller; // availability polling
        /// <summary>
        /// Stops at 2. Any reply resets it to 0.
        /// </summary>
        int missedPolls; // consecutive polls without a response
        bool disposing; // disposing
        bool added; // onAdd already raised
        /// <summary>
        /// Covers only frames still in the queue. transmit() decrements on dequeue, before sending.
        /// </summary>
        int outstanding; // commands queued but not yet transmitted

        /// <summary>Initializes the send queue and the owned display capability.</summary>
        public SOLNOTECSharp()
        {
            // Every frame goes through this queue to transmit(), which waits for each reply before
            // returning.
            queue = new PCQueue<string>("SOLNOTECSharp", ThreadPriority.Normal, 100);
            queue.onDequeued = transmit;
            // Created here, so display is non-null for the whole life of the service, before any
            // Link.
            display = new SharpDisplay(this);
        }

        /// <summary>Gets the SHARP Aquos display device exposed by this service.</summary>
        public SharpDisplay display
        {
            get { return displayDevice; }
            private set { displayDevice = value; }
        }

        /// <summary>Gets or sets whether commands are sent.</summary>
        public bool enabled
        {
            get { return isEnabled; }
            set { isEnabled = value; }
        }

        /// <summary>Gets or sets the availability polling interval.</summary>
        public int pollingSeconds
        {
            get { return polling; }
            set { polling = value; }
        }

        // methods
        /// <summary>Installs the console sink used by the app shell before runtime startup.</summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            display.onConsole = console;
        }

        /// <summary>Cancels timers, releases pending waits, and disposes queue resources.</summary>
        public void Dispose()
        {
            onConsole?.Invoke(@"SOLNOTECSharp.Dispose");

            // Set first so command(), Received() and Link() stop taking new work before the timers
            // and queue are torn down.
            disposing = true;

            stopRepeat();

            poller?.Dispose();

            lock (stateLock)
            {
                initTimer?.Dispose(); initTimer = null;
            }

            // Release any command waiting on a response
            lock (responseLock)
            {
                // A transmit() blocked for up to 2000 ms wakes here, sees no response and clears
                // pendingCommand.
                Monitor.PulseAll(responseLock);
            }

            // Disposed last, after the wait above is released, so a consumer inside transmit() can
            // return.
            queue?.Dispose();
        }

        // linking
        /// <summary>Starts timers and available-state polling after the transport registers.</summary>
        public void Link(IList<string> inputNames = null)
        {
            onConsole?.Invoke(String.Format(@"SOLNOTECSharp.Link {0}", pollingSeconds));

            try
            {
                if (disposing)
                {
                    return;
                }

                // Cancels any volume key still repeating from before this link.
                stopRepeat();

                // Discard frames queued before this (re)connection
                queue.Clear();

                // Reset the outstanding-command count.
                Interlocked.Exchange(ref outstanding, 0);

                display.onException = onException;

                // Builds before onAdd/onUpdate, so the published device already carries its audio
                // range and media model.
                display.build(inputNames);

                // onAdd fires once over the service's life. Later Link calls reuse the same
                // display object and report it through onUpdate.
                if (!added)
                {
                    onAdd?.Invoke(display);
                }
                else
                {
                    onUpdate?.Invoke(display);
                }

                added = true;

                lock (stateLock)
                {
                    // Recheck under the lock so a concurrent Dispose cannot
                    // lose this timer (which would keep firing forever)
                    if (disposing)
                    {
                        return;
                    }

                    // Cleared so initialize() resends the startup command on the new link until
                    // the panel answers.
                    initialized = false;

                    missedPolls = 0;

                    initTimer?.Dispose();

                    // initialize() disposes this timer on its first call after any reply has set
                    // initialized.
                    initTimer = new SOLNOTECTimer(initialize, 5000, true, true);

                    // Created once and reused across links. Only its interval is restarted below.
                    if (poller == null)
                    {
                        poller = new SOLNOTECPolling();
                        poller.backoffMaximum = 60;
                        poller.onTimedout = poll;
                    }
                }

                // pollingSeconds == 0 disables polling entirely; mark the display available instead.
                if (pollingSeconds > 0)
                {
                    poller.Start(pollingSeconds);
                }
                else
                {
                    poller.Stop();
                    setAvailable(true);
                }

                // Called directly so the startup command goes out now rather than on the first
                // timer tick.
                initialize();
            }
            catch (Exception ex)
            {
                onException?.Invoke(@"SOLNOTECSharp.Link", ex);
            }
        }

        /// <summary>Until the panel has responded, sends the startup command and a power query.</summary>
        void initialize()
        {
            onConsole?.Invoke(String.Format(@"SOLNOTECSharp.initialize {0}", initialized));

            lock (stateLock)
            {
                // Once any reply has arrived, the retry timer is retired here instead of in
                // process().
                if (initialized)
                {
                    initTimer?.Dispose();
                    initTimer = null;
                    return;
                }
            }

            // Don't send again while commands are still outstanding
            if (Volatile.Read(ref outstanding) > 0)
            {
                // Each send can wait up to 2000 ms for a reply. Without this check, a silent panel
                // would collect two more frames on every timer tick.
                return;
            }

            // Send the startup command, then query power
            command(cPowerOnEnable, cOn);
            // A numeric reply reaches apply(), and a change to on also triggers configure().
            command(cPower, cQuery);
        }

        void poll()
        {
            onConsole?.Invoke(String.Format(@"SOLNOTECSharp.poll {0}", missedPolls));

            // Counter before this tick: 0 polls normally; 1 also widens the interval; 2 also marks
            // the panel unavailable. The third consecutive unanswered tick is the first to take
            // the panel offline.
            bool offline, missed;

            lock (stateLock)
            {
                missed = missedPolls > 0;
                offline = missedPolls >= 2;

                if (missedPolls < 2)
                {
                    missedPolls++;
                }
            }

            if (missed)
            {
                // responses stopped: widen the polling interval
                poller?.Failed();
            }

            if (offline)
            {
                // two polls in a row drew no response: treat the panel as offline
                setAvailable(false);
            }

            // Sent even while offline, so the first reply from a returning panel restores
            // availability through process().
            command(cPower, cQuery);

            // While the panel is on and responding, refresh all status
            if (!missed && display.power.state == SOLNOTECDevicePowerState.On)
            {
                // Skipped after a missed poll, so an unresponsive panel gets one query per tick
                // instead of four.
                queryAll();
            }
        }

        /// <summary>
        /// Queries every status the panel reports. Recovery sends these unconditionally;
        /// ordinary polling queries them only while the panel believes it is on.
        /// </summary>
        public void queryAll()
        {
            onConsole?.Invoke(@"SOLNOTECSharp.queryAll");

            foreach (string id in new string[] { cVolume, cMute, cInput })
            {
                command(id, cQuery);
            }
        }

        void setAvailable(bool available)
        {
            onConsole?.Invoke(String.Format(@"SOLNOTECSharp.setAvailable {0}", available));

            // onUpdate is raised only on an actual change, so repeated replies do not republish
            // the device.
            if (display == null || display.isAvailable == available)
            {
                return;
            }

            display.isAvailable = available;

            onUpdate?.Invoke(display);
        }

        // browsing
        /// <summary>Returns the last observed value for a panel command ID.</summary>
        public string get(string command)
        {
            onConsole?.Invoke(@"SOLNOTECSharp.get " + command);

            lock (stateLock)
            {
                string value;

                // A null ID looks up the empty key. An unknown ID yields an empty string, not
                // null.
                return lastValues.TryGetValue(command ?? String.Empty, out value) ? value : String.Empty;
            }
        }

        /// <summary>Gets a copy of all observed panel values for tests and diagnostics.</summary>
        public Dictionary<string, string> values
        {
            get
            {
                lock (stateLock)
                {
                    // A copy taken under the lock that keeps the case-insensitive comparer, so
                    // callers can read it without locking.
                    return new Dictionary<string, string>(lastValues, StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        // socket rx
        /// <summary>
        /// Feeds text arriving from the transport into the protocol handler.
        /// Partial-line accumulation only: every complete CR/LF-terminated line is
        /// forwarded to <c>process(string)</c>.
        /// </summary>
        public void Received(string data)
        {
            if (String.IsNullOrEmpty(data) || disposing)
            {
                return;
            }

            // Lines are handled after stateLock is released, so process() and the callbacks it
            // raises run outside this lock.
            List<string> lines = new List<string>();

            lock (stateLock)
            {
                rxBuffer.Append(data);

                string buffered = rxBuffer.ToString();

                int start = 0;

                for (int index = 0; index < buffered.Length; index++)
                {
                    // CR and LF both end a line, and empty segments are skipped. Example:
                    // "OK\r\nERR\r" yields "OK" and "ERR".
                    if (buffered[index] == '\n' || buffered[index] == '\r')
                    {
                        if (index > start)
                        {
                            lines.Add(buffered.Substring(start, index - start));
                        }

                        start = index + 1;
                    }
                }

                rxBuffer.Clear();

                // Whole lines (terminator included) are already extracted above;
                // only a bounded partial suffix carries over to the next delivery.
                if (start < buffered.Length && (buffered.Length - start) < 1024)
                {
                    // A partial line of 1024 or more characters is dropped entirely rather than
                    // carried over, which keeps the buffer bounded.
                    rxBuffer.Append(buffered, start, buffered.Length - start);
                }
            }

            foreach (string line in lines)
            {
                process(line);
            }
        }

        /// <summary>
        /// Handles a complete panel line: ignores empty lines and the echo of the command
        /// in flight, pairs anything else with that command, and stores numeric replies
        /// to status queries before applying them to the display.
        /// </summary>
        void process(string line)
        {
            onConsole?.Invoke(@"SOLNOTECSharp.Received {" + line + @"}");

            try
            {
                string text = line.Trim();

                if (text.Length == 0)
                {
                    return;
                }

                string pending;

                lock (responseLock)
                {
                    // A line equal to the command in flight is its echo, not a response
                    if (pendingCommand != null && String.Equals(text, pendingCommand, StringComparison.OrdinalIgnoreCase))
                    {
                        // Returning leaves pendingCommand in place, so the real reply that follows
                        // still pairs with it.
                        return;
                    }

                    // Any other line counts as the reply to the command in flight. With nothing
                    // pending, pending is null and no value is stored.
                    pending = pendingCommand;

                    pendingCommand = null;

                    responded = true;

                    // Wakes transmit(), so the next queued frame goes out without waiting the full
                    // 2000 ms.
                    Monitor.PulseAll(responseLock);
                }

                // any response shows the panel is talking: reset the miss count
                // and restore the poll interval
                lock (stateLock)
                {
                    // The next initialize() tick sees this and disposes the retry timer.
                    initialized = true;

                    missedPolls = 0;
                }

                poller?.Succeeded();

                setAvailable(true);

                if (text == cOK)
                {
                    return;
                }

                if (text == cERR)
                {
                    onConsole?.Invoke(@"SOLNOTECSharp.Received Panel rejected command {" + pending + @"}");

                    // A rejected input query while the panel is on is read as the TV input being selected
                    if (pending == cInput + cQuery
                        && display != null && display.isOn
                        && display.apply(cTVInput, 0))
                    {
                        // Raised only when apply() changed the route. apply() returns false if TV
                        // is already the current source.
                        onUpdate?.Invoke(display);
                    }

                    return;
                }

                // Only numeric replies to a status query carry a value; the first four characters are the command ID
                int value;

                // Example: pending "VOLM????" with reply "25" passes, giving id "VOLM" and value
                // 25. Replies to set commands, or text that is not an integer, stop here.
                if (pending == null || !pending.EndsWith(cQuery)
                    || !Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return;
                }

                // pending is the ID followed by the four-character value field, so its first four
                // characters are always the ID.
                string id = pending.Substring(0, 4).ToUpperInvariant();

                string previous;

                lock (stateLock)
                {
                    lastValues.TryGetValue(id, out previous);

                    lastValues[id] = text;
                }

                // Fires on every status reply, including unchanged ones. onUpdate below fires only
                // on a change.
                onValue?.Invoke(id, text);

                // The panel newly reports power on
                if (id == cPower && text == cOn && previous != cOn)
                {
                    // previous is null before the first power reply, so a panel already on at
                    // startup also triggers configure().
                    configure();
                }

                // apply() reports a change of the model, so a steady value polled repeatedly raises
                // no update, and a reply that undoes a command the panel did not follow still does.
                if (display != null && display.apply(id, value))
                {
                    onUpdate?.Invoke(display);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke(@"SOLNOTECSharp.Received {" + line + @"}", ex);
            }
        }

        /// <summary>
        /// Runs when the panel reports power on: resends the startup command and
        /// refreshes every status.
        /// </summary>
        void configure()
        {
            onConsole?.Invoke(@"SOLNOTECSharp.configure");

            // Sent again on every transition to on, followed by the full status refresh.
            command(cPowerOnEnable, cOn);

            queryAll();
        }

        // sending
        /// <summary>
        /// Queues a device command framed as <c>&lt;ID&gt;&lt;value&gt;&lt;CR&gt;</c>.
        /// The ID must be four characters; returns false when the command is not queued.
        /// </summary>
        public bool command(string name, string parameter)
        {
            onConsole?.Invoke(String.Format(@"SOLNOTECSharp.command {0} {1} {2}", name, parameter, enabled));

            // Returns false without queuing. SharpDisplay's setters then leave their model
            // unchanged.
            if (!enabled || String.IsNullOrEmpty(name) || name.Length != 4 || disposing)
            {
                return false;
            }

            // Count this command until it is dequeued for transmit.
            Interlocked.Increment(ref outstanding);

            // Counting before the enqueue means transmit()'s decrement can never come first, so
            // the count never dips below zero.
            if (queue.TryEnqueue(frame(name, parameter)))
            {
                return true;
            }

            // Rejected by the queue (disposed or faulted): nothing will transmit or drain it,
            // so release the count instead of leaking it and wedging initialize().
            Interlocked.Decrement(ref outstanding);

            return false;
        }

        /// <summary>Right-pads the value to four characters, truncating longer values, and appends a carriage return.</summary>
        public static string frame(string name, string parameter)
        {
            // Examples: ("POWR", "1") gives "POWR1   \r", ("VOLM", "????") gives "VOLM????\r", and
            // a null parameter gives four spaces.
            string value = (parameter ?? String.Empty).PadRight(4);

            if (value.Length > 4)
            {
                value = value.Substring(0, 4);
            }

            return name + value + "\r";
        }

        void transmit(string framed)
        {
            onConsole?.Invoke(@"SOLNOTECSharp.transmit {" + framed.TrimEnd('\r') + @"}");

            // Decremented at dequeue, so initialize() counts only frames still waiting, not the
            // one awaiting its reply.
            Interlocked.Decrement(ref outstanding);

            try
            {
                // Capture the callback once so a concurrent change cannot null-reference it.
                Action<string> send = onSend;

                // Without a sender the frame is dropped: nothing is marked pending and nothing
                // waits.
                if (send == null)
                {
                    onConsole?.Invoke(@"SOLNOTECSharp.transmit onSend is null");
                    return;
                }

                lock (responseLock)
                {
                    // Set before send(), so a reply arriving on the receive thread during send()
                    // pairs with this command.
                    pendingCommand = framed.Trim();
                    responded = false;
                }

                send(framed);

                lock (responseLock)
                {
                    // wait for this command's response
                    if (!responded && !disposing)
                    {
                        Monitor.Wait(responseLock, 2000);
                    }

                    if (!responded)
                    {
                        onConsole?.Invoke(String.Format(@"SOLNOTECSharp.transmit response timeout for {0} after {1} ms", pendingCommand, 2000));
                        // Cleared so a late reply is not matched to this command. That reply still
                        // marks the panel available but stores no value.
                        pendingCommand = null;
                    }
                }

                // Space commands apart
                Thread.Sleep(50);
            }
            catch (Exception ex)
            {
                onException?.Invoke(@"SOLNOTECSharp.transmit", ex);
            }
        }

        /// <summary>Repeats a command step while a GUI button is held.</summary>
        public void hold(Action step, SOLNOTECCommandFunction function)
        {
            onConsole?.Invoke(String.Format(@"SOLNOTECSharp.hold {0}", function));

            // Every press and release first cancels any running repeat, including one in the other
            // direction.
            stopRepeat();

            // Low (release) only stops the current repeat
            if (function == SOLNOTECCommandFunction.Low || step == null)
            {
                return;
            }

            // perform the step once
            step();

            if (function != SOLNOTECCommandFunction.High)
            {
                // only High repeats
                return;
            }

            lock (stateLock)
            {
                // start the timer to continuously perform the step while held
                repeatTimer?.Dispose();
                // Reset per hold, so each press gets its own cap.
                repeatCount = 0;

                SOLNOTECTimer timer = null;
                // The lambda reads the variable, not a value fixed at creation. repeat() also
                // blocks on stateLock until repeatTimer is set, so an early tick is compared
                // against the assigned timer.
                timer = new SOLNOTECTimer(() => { repeat(step, timer); }, 250, true, true);
                repeatTimer = timer;
            }
        }

        void repeat(Action step, SOLNOTECTimer timer)
        {
            onConsole?.Invoke(String.Format(@"SOLNOTECSharp.repeat {0}", repeatCount));

            // The step runs after stateLock is released, so the volume command is queued without
            // holding it.
            lock (stateLock)
            {
                // dispose, callback race, discard unknown/stale timers
                if (repeatTimer == null || !ReferenceEquals(repeatTimer, timer))
                {
                    return;
                }

                // stop once the repeat cap is exceeded (41 steps total), disposing the timer
                if (++repeatCount > 40)
                {
                    repeatTimer.Dispose();
                    repeatTimer = null;
                    return;
                }
            }

            // perform the step on every event
            step();
        }

        /// <summary>Stops the current hold-key repeat timer.</summary>
        public void stopRepeat()
        {
            onConsole?.Invoke(@"SOLNOTECSharp.stopRepeat");

            // stop timer
            lock (stateLock)
            {
                // Null under the lock too, so the locked callback's null check sees it
                repeatTimer?.Dispose();
                repeatTimer = null;
            }
        }
    }

    /// <summary>
    /// One logical SHARP display: power, volume and mute, and a TV source plus numbered
    /// inputs routed to the display and audio-out sinks. Active routes and mute state
    /// are read back from the panel's status queries.
    /// </summary>
    public class SharpDisplay : SOLNOTECFlatPanelDisplayDevice
    {
        // ids
        public const string cDisplay = "display";
        public const string cAudioOut = "audioOut";
        public const string cTV = "tv";

        /// <summary>Number of selectable numbered inputs.</summary>
        public const int cInputs = 9;

        // Panel volume range is 0..60
        public const int cMaxVolume = 60;

        readonly SOLNOTECSharp service;
        readonly object sync = new object();

        // Last volume commanded/reported, so consecutive raise/lower steps
        // compound instead of starting from a stale level
        int volume = -1;

        /// <summary>Creates the panel adapter and mutable capability slots.</summary>
        public SharpDisplay(SOLNOTECSharp sharp)
        {
            service = sharp;

            Number = 1;
            Name = @"AQUOS Display";
            Manufacturer = @"SHARP";
            Model = @"AQUOS";

            // Availability means we are talking to the panel
            isAvailable = true;

            // Default assumes powered off, so the first on press turns the panel on
            power.state = SOLNOTECDevicePowerState.Off;
            power.onOn = powerOn;
            power.onOff = powerOff;
            power.onToggle = powerToggle;

            // Must come before the audio.* assignments below, because audio reads
            // Capabilities.audioLevel.
            Capabilities.audioLevel = new SOLNOTECAudioLevel();
            audio.onRaise = raise;
            audio.onLower = lower;
            audio.onSetRelative = setRelative;      // instant jump: one absolute step to the percentage
            audio.onMute = mute;
            audio.onUnmute = unmute;
            audio.onToggleMute = toggleMute;

            // Route selection
            media.onRoute = route;
        }

        /// <summary>Gets the panel power capability.</summary>
        public SOLNOTECDevicePower power { get { return Capabilities.devicePower; } }

        /// <summary>Gets the panel volume and mute capability.</summary>
        public SOLNOTECAudioLevel audio { get { return Capabilities.audioLevel; } }

        /// <summary>Gets the panel input and audio-route capability.</summary>
        public SOLNOTECMediaDevice media { get { return Capabilities.mediaDevice; } }

        /// <summary>Gets the owning SHARP Aquos service.</summary>
        public SOLNOTECSharp sharp { get { return service; } }

        /// <summary>
        /// Sets the relative volume range and advertises the media model: the TV source and
        /// inputs <c>input1..input9</c>, each carrying video and audio, and the
        /// <c>display</c> and <c>audioOut</c> sinks with their available routes.
        /// </summary>
        public void build(IList<string> inputNames = null)
        {
            onConsole?.Invoke(String.Format(
                @"SharpDisplay.build {0}",
                inputNames != null ? inputNames.Count : 0));

            lock (sync)
            {
                // One relative step equals one panel unit. Example: panel level 30 is relative
                // 0.5.
                audio.relativeRange = new SOLNOTECRange() { min = 0, max = 1, step = 1.0 / cMaxVolume };

                audio.hasDecibels = false;
                audio.hasSetDecibels = false;
                audio.hasMinIsNegativeInfinity = false;
                audio.hasMode = false;
                audio.hasSetMode = false;
                audio.hasSetToDefault = false;

                buildMedia(inputNames);
            }
        }

        /// <summary>
        /// Applies one panel status response (power, volume, mute, active input, TV input)
        /// and reports whether the device model changed.
        /// </summary>
        public bool apply(string name, int value)
        {
            onConsole?.Invoke(String.Format(@"SharpDisplay.apply {0} {1}", name, value));

            lock (sync)
            {
                bool changed;

                switch (name)
                {
                    case SOLNOTECSharp.cPower:
                        // Power status query (1 on, 0 off)
                        if (value != 0 && value != 1)
                        {
                            return false;
                        }

                        changed = isOn != (value == 1);

                        // isOn also decides whether an ERR to the input query is read as the TV
                        // input.
                        isOn = value == 1;

                        power.state = isOn ? SOLNOTECDevicePowerState.On : SOLNOTECDevicePowerState.Off;
                        return changed;

                    case SOLNOTECSharp.cVolume:
                        // Volume query (0..cMaxVolume)
                        if (value < 0 || value > cMaxVolume)
                        {
                            return false;
                        }

                        changed = volume != value;

                        // Later raise/lower steps start from this panel-reported level.
                        volume = value;
                        audio.relative = (double)value / cMaxVolume;
                        return changed;

                    case SOLNOTECSharp.cMute:
                        // Mute query (1 muted, 2 unmuted)
                        if (value != 1 && value != 2)
                        {
                            return false;
                        }

                        changed = audio.isMuted != (value == 1);

                        audio.isMuted = value == 1;
                        return changed;

                    case SOLNOTECSharp.cInput:
                        // Active input query (1..cInputs)
                        if (value < 1 || value > cInputs)
                        {
                            return false;
                        }

                        changed = currentSource() != inputId(value);

                        // Reply n selects node "input" + n on both sinks. Example: 3 becomes
                        // input3.
                        setRoute(inputId(value));
                        return changed;

                    case SOLNOTECSharp.cTVInput:
                        // TV source selected
                        if (currentSource() == cTV)
                        {
                            // Returning false keeps repeated ERR replies from republishing the
                            // same route.
                            return false;
                        }

                        setRoute(cTV);
                        return true;

                    default:
                        return false;
                }
            }
        }

        // internals
        // power
        void setPower(bool on)
        {
            onConsole?.Invoke(String.Format(@"SharpDisplay.setPower {0}", on));

            // The model follows the queued command, not a confirmation. The next power query reply
            // overwrites it.
            if (!service.command(SOLNOTECSharp.cPower, on ? SOLNOTECSharp.cOn : SOLNOTECSharp.cOff))
            {
                return;
            }

            lock (sync)
            {
                isOn = on;

                power.state = on ? SOLNOTECDevicePowerState.On : SOLNOTECDevicePowerState.Off;
            }

            service.onUpdate?.Invoke(this);
        }

        // volume
        void adjustVolume(int delta)
        {
            onConsole?.Invoke(String.Format(@"SharpDisplay.adjustVolume {0} {1}", delta, volume));

            int old;

            lock (sync)
            {
                // -1 means no level is known yet, so the published relative value is scaled
                // instead. Example: 0.5 gives 30, and one raise sends 31.
                old = volume >= 0 ? volume : (int)Math.Round(audio.relative * cMaxVolume);
            }

            setVolume(old + delta);
        }

        // Jump to an absolute volume (0..cMaxVolume)
        void setVolume(int level)
        {
            onConsole?.Invoke(String.Format(@"SharpDisplay.setVolume {0}", level));

            // Clamped, so raising at 60 sends 60 again. Examples: 65 becomes 60 and -2 becomes 0.
            level = Math.Max(0, Math.Min(cMaxVolume, level));

            if (!service.command(SOLNOTECSharp.cVolume, level.ToString(CultureInfo.InvariantCulture)))
            {
                return;
            }

            lock (sync)
            {
                volume = level;

                audio.relative = (double)level / cMaxVolume;
                audio.isMuted = false;
            }

            service.onUpdate?.Invoke(this);
        }

        // mute
        void setMute(bool muted)
        {
            onConsole?.Invoke(String.Format(@"SharpDisplay.setMute {0}", muted));

            if (!service.command(SOLNOTECSharp.cMute, muted ? SOLNOTECSharp.cOn : SOLNOTECSharp.cMuteOff))
            {
                return;
            }

            lock (sync)
            {
                audio.isMuted = muted;
            }

            service.onUpdate?.Invoke(this);
        }

        void toggleMute()
        {
            onConsole?.Invoke(@"SharpDisplay.toggleMute");

            // toggle on the panel, then invert the model
            if (!service.command(SOLNOTECSharp.cMute, SOLNOTECSharp.cOff))
            {
                return;
            }

            lock (sync)
            {
                audio.isMuted = !audio.isMuted;
            }

            service.onUpdate?.Invoke(this);
        }

        /// <summary>Maps a 1-based device input to its node id.</summary>
        public static string inputId(int input)
        {
            // route() parses the number with Substring(5), so this prefix must stay five
            // characters.
            return String.Format(@"input{0}", input);
        }

        // Rebuilds the TV source, all numbered inputs and both sinks
        void buildMedia(IList<string> names)
        {
            onConsole?.Invoke(@"SharpDisplay.buildMedia");

            var attributes = new List<SOLNOTECMediaDeviceContentAttribute>() { SOLNOTECMediaDeviceContentAttribute.Video, SOLNOTECMediaDeviceContentAttribute.Audio };

            var nodes = new Dictionary<string, SOLNOTECMediaDeviceNode>();
            var connectors = new Dictionary<string, SOLNOTECMediaDeviceConnector>();
            var inputs = new List<string>();

            // index 0 is the TV source, 1..cInputs the numbered inputs
            for (int i = 0; i <= cInputs; i++)
            {
                var id = i == 0 ? cTV : inputId(i);
                // names[0] names the TV source and names[1..9] the numbered inputs. Missing, null
                // or blank entries fall back: ["Cable", "Laptop"] gives Cable, Laptop, HDMI 2 and
                // so on.
                var name = names != null && names.Count > i ? (names[i] ?? String.Empty).Trim() : String.Empty;

                if (String.IsNullOrEmpty(name))
                {
                    name = i == 0 ? @"TV" : String.Format(@"HDMI {0}", i);
                }

                // Ten source IDs in order, tv first and then input1 to input9.
                inputs.Add(id);

                // Per-input separate connector
                nodes[id] = new SOLNOTECMediaDeviceNode() { Entity = null, Name = name, ContentAttributes = attributes, SubContainerId = null, };
                connectors[id] = new SOLNOTECMediaDeviceConnector() { Name = name, Node = id, Group = null, SlotLabel = i == 0 ? @"TV" : String.Format(@"Input {0}", i), Type = SOLNOTECMediaDeviceConnectorType.Generic, ContentAttributes = attributes };
            }

            // The display sink keeps any entity already assigned to it
            string entity = media.nodes != null && media.nodes.ContainsKey(cDisplay) ? media.nodes[cDisplay].Entity : null;
            nodes[cDisplay] = new SOLNOTECMediaDeviceNode() { Entity = entity, Name = @"Audio Out", ContentAttributes = attributes, SubContainerId = null, };

            // audio-only sink
            nodes[cAudioOut] = new SOLNOTECMediaDeviceNode() { Entity = null, Name = @"Audio Decode", ContentAttributes = new List<SOLNOTECMediaDeviceContentAttribute>() { SOLNOTECMediaDeviceContentAttribute.Audio }, SubContainerId = null, };

            connectors[cAudioOut] = new SOLNOTECMediaDeviceConnector() { Name = @"Audio Decode", Node = cAudioOut, Group = null, SlotLabel = @"Stereo", Type = SOLNOTECMediaDeviceConnectorType.Generic, ContentAttributes = attributes };

            media.hasNodeSubContainers = false;
            media.nodes = nodes;
            media.connectors = connectors;

            media.availableRoutes = new Dictionary<string, SOLNOTECMediaDeviceAvailableRoute>()
            {
                { cDisplay, new SOLNOTECMediaDeviceAvailableRoute() { VideoSources = inputs, AudioSources = new List<string>(inputs) } },
                { cAudioOut, new SOLNOTECMediaDeviceAvailableRoute() { VideoSources = new List<string>(), AudioSources = new List<string>(inputs) } }
            };
            // Kept across rebuilds, so the last known route survives a new Link.
            if (media.activeRoutes == null) media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>();
        }

        // Current display route source, or null when unknown
        string currentSource()
        {
            onConsole?.Invoke(@"SharpDisplay.currentSource");

            // Callers hold sync. The route's Video entry is what identifies the display source.
            if (media.activeRoutes == null || !media.activeRoutes.TryGetValue(cDisplay, out SOLNOTECMediaDeviceActiveRoute route) || route == null)
            {
                return null;
            }

            return route.Video;
        }

        // Records the source as active on both sinks
        void setRoute(string source)
        {
            onConsole?.Invoke(@"SharpDisplay.setRoute " + source);

            // Replaced as a whole. audioOut has no video, so its Video is empty. Callers hold
            // sync.
            media.activeRoutes = new Dictionary<string, SOLNOTECMediaDeviceActiveRoute>()
            {
                { cDisplay, new SOLNOTECMediaDeviceActiveRoute() { Video = source, Audio = source } },
                { cAudioOut, new SOLNOTECMediaDeviceActiveRoute() { Video = string.Empty, Audio = source } }
            };
        }

        void route(Dictionary<string, SOLNOTECMediaDeviceActiveRoute> routes)
        {
            onConsole?.Invoke(String.Format(@"SharpDisplay.route {0}", routes?.Count ?? 0));

            if (routes == null)
            {
                return;
            }

            // Requested sources for the display and audio-out sinks
            string videoSource = routes.TryGetValue(cDisplay, out SOLNOTECMediaDeviceActiveRoute video) && video != null ? !String.IsNullOrEmpty(video.Video) ? video.Video : video.Audio : null;
            // The display request falls back to its audio source and audioOut to its video source.
            string audioSource = routes.TryGetValue(cAudioOut, out SOLNOTECMediaDeviceActiveRoute audioOut) && audioOut != null ? !String.IsNullOrEmpty(audioOut.Audio) ? audioOut.Audio : audioOut.Video : null;

            // current display source
            string current;

            lock (sync)
            {
                current = currentSource();
            }

            // The display request wins. The audioOut request is used alone only when the display
            // has none.
            string source = String.IsNullOrEmpty(videoSource) ? audioSource : videoSource;

            // When only the audio-out request differs from the current source, follow it
            if (!String.IsNullOrEmpty(videoSource) && !String.IsNullOrEmpty(audioSource) && videoSource == current && audioSource != current)
            {
                // The panel has a single active input, so both sinks follow it. Example: current
                // input1, request display input1 and audioOut input2, and input2 is selected.
                source = audioSource;
            }

            onConsole?.Invoke(@"SharpDisplay.route video=" + videoSource + @" audio=" + audioSource + @" current=" + current + @" source=" + source);

            // Only known source nodes pass. The two sink IDs are also nodes and are excluded here.
            if (String.IsNullOrEmpty(source) || media.nodes == null || !media.nodes.ContainsKey(source) || source == cDisplay || source == cAudioOut)
            {
                return;
            }

            // The TV source has its own command ID instead of an IAVD number.
            if (source == cTV)
            {
                // TV source
                service.command(SOLNOTECSharp.cTVInput, SOLNOTECSharp.cOff);
            }
            else if (!Int32.TryParse(source.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out int input) || input < 1 || input > cInputs)
            {
                // Example: "input3" parses to 3. Anything outside 1..cInputs sends nothing and
                // records no route.
                return;
            }
            else
            {
                service.command(SOLNOTECSharp.cInput, input.ToString(CultureInfo.InvariantCulture));
            }

            // Record the chosen source
            lock (sync)
            {
                // Recorded without waiting for the panel. The next IAVD query reply overwrites it.
                setRoute(source);
            }

            service.onUpdate?.Invoke(this);
        }

        // capability handlers
        void powerOn()
        {
            setPower(true);
        }

        void powerOff()
        {
            setPower(false);
        }

        void powerToggle()
        {
            // Decided from the model. With the Off default, the first toggle sends power on.
            setPower(power.state != SOLNOTECDevicePowerState.On);
        }

        // volume steps
        void raise(SOLNOTECCommandFunction function)
        {
            service.hold(stepUp, function);
        }

        void stepUp()
        {
            adjustVolume(1);
        }

        void lower(SOLNOTECCommandFunction function)
        {
            service.hold(stepDown, function);
        }

        void stepDown()
        {
            adjustVolume(-1);
        }

        void setRelative(double relative)
        {
            // Examples: 0.5 sends 30, and 0.51 rounds 30.6 to 31.
            setVolume((int)Math.Round(relative * cMaxVolume));
        }

        void mute()
        {
            setMute(true);
        }

        void unmute()
        {
            setMute(false);
        }
    }
}
