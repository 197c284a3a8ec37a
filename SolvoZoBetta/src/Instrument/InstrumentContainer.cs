/*
 * Abstract base for a container that holds instruments keyed by integer slot number, with per-slot
 * layout metadata and events for added and removed instruments. Subclasses supply creation,
 * discovery, adding and removing instruments, settings transfer and command handling, while the
 * base class answers lookups over the slot dictionary. A static list shared by all containers
 * hands out ids: Initialise takes one past the current highest id and Remove gives it back, so ID
 * stays 0 until Initialise runs. When both constructor arguments are null the constructor returns
 * early and leaves both dictionaries null, so slot members need an instance built with at least
 * one argument set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Instrument
{
    public abstract class InstrumentContainer
    {
        public struct NumXYWH
        {
            public int X, Y, W, H;

            public NumXYWH(int x, int y, int w, int h)
            {
                X = x;
                Y = y;
                W = w;
                H = h;
            }
        }

        public struct NumXY
        {
            public int X, Y;

            public NumXY(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Shared by every container in the process; Initialise and Remove lock on this list itself
        /// before touching it.
        /// </summary>
        static List<int> containerIDs = new List<int>();

        public class SlotMetaData
        {
            public NumXYWH ImagePosSize { get; set; }
            public string ImageName { get; set; }
            public NumXYWH NamePosSize { get; set; }
            public NumXYWH ActionPosSize { get; set; }
        }

        protected Dictionary<int, InstrumentBase> instrumentSlots;
        protected Dictionary<int, SlotMetaData> instrumentSlotMetaData;

        protected Core core;

        protected InstrumentContainer(Core core, string[] args)
        {
            if (core == null && args == null)
                return;

            this.core = core;
            instrumentSlots = new Dictionary<int, InstrumentBase>();
            instrumentSlotMetaData = new Dictionary<int, SlotMetaData>();
            MaxSlotCount = 1; // Set to 1 by default
        }

        protected int ID
        {
            get; private set;
        }

        public string Name
        {
            get;
            protected set;
        }

        public int MaxSlotCount
        {
            get; protected set;
        }

        public int UsedSlotCount
        {
            get
            {
                return instrumentSlots.Count;
            }
        }

        public string TypeName
        {
            get;
            protected set;
        }

        public string Image
        {
            get;
            protected set;
        }

        public NumXY ImageSize
        {
            get; protected set;
        }

        public abstract InstrumentContainer Create(Core core, string[] args);

        public abstract IList<string[]> Find();

        public virtual void Initialise()
        {
            lock (containerIDs)
            {
                int id;

                // A new id is the current highest plus one, so gaps are not refilled: with ids {1,
                // 3} the next is 4, and once every id is removed numbering restarts at 1.
                if (containerIDs.Count > 0)
                    id = containerIDs.Max() + 1;
                else
                    id = 1;

                containerIDs.Add(id);
                ID = id;
            }
        }

        public IList<int> Slots
        {
            get
            {
                // ToArray returns a copy sorted ascending, so callers can loop over it while slots
                // change.
                return instrumentSlots.Keys.OrderBy((x) => x).ToArray();
            }
        }

        public IList<InstrumentBase> Instruments
        {
            get
            {
                // The order follows the dictionary, not slot number, so it need not line up with
                // Slots.
                return instrumentSlots.Values.ToArray();
            }
        }

        public int GetSlot(InstrumentBase instrument)
        {
            foreach (KeyValuePair<int, InstrumentBase> kvp in instrumentSlots)
            {
                // Matching is by reference, so an equal but distinct object is not found; 0 is
                // returned when the instrument is in no slot.
                if (ReferenceEquals(kvp.Value, instrument))
                    return kvp.Key;
            }
            return 0;
        }

        public InstrumentBase GetInstrument(int slot)
        {
            // An empty slot yields null instead of throwing.
            if (instrumentSlots.TryGetValue(slot, out InstrumentBase instrument))
                return instrument;

            return null;
        }

        public bool HasInstrument(string serialNumber)
        {
            // String == compares ordinally and is case-sensitive.
            return instrumentSlots.Values.Any((x) => x.SerialNumber == serialNumber);
        }

        public abstract bool AddInstrument(InstrumentBase instrument);

        public abstract void RemoveInstrument(InstrumentBase instrument);

        public SlotMetaData GetMetaData(int slot)
        {
            // The indexer throws KeyNotFoundException for a slot without metadata, unlike
            // GetInstrument.
            return instrumentSlotMetaData[slot];
        }

        public class InstrumentAddRemoveEventArgs : EventArgs
        {
            public InstrumentBase Instrument
            {
                get; set;
            }
        }

        public event EventHandler<InstrumentAddRemoveEventArgs> InstrumentAdded;
        public event EventHandler<InstrumentAddRemoveEventArgs> InstrumentRemoved;

        protected void InvokeInstrumentAdded(InstrumentBase instrument)
        {
            // The null-conditional call does nothing when there are no subscribers; handlers run
            // synchronously on the calling thread.
            InstrumentAdded?.Invoke(this, new InstrumentAddRemoveEventArgs { Instrument = instrument });
        }

        protected void InvokeInstrumentRemoved(InstrumentBase instrument)
        {
            InstrumentRemoved?.Invoke(this, new InstrumentAddRemoveEventArgs { Instrument = instrument });
        }

        public abstract void TransferSettings(string sourceFileName);

        public abstract void TransferSettings(InstrumentBase sourceInstrument);

        public virtual void Remove()
        {
            lock (containerIDs)
            {
                // The id is freed under the same lock used to hand it out; the slots are cleared
                // without raising InstrumentRemoved and the metadata is kept.
                containerIDs.Remove(ID);
            }
            instrumentSlots.Clear();
        }

        public abstract void DoCommand(string command);
    }
}
