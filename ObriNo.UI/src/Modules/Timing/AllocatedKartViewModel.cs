/*
 * Holds bindable state for one kart: its number, two unassigned flags, and foreground and
 * background colour strings, each raising change notification through the inherited Set. When
 * Number changes, the owner-supplied NumberChangedCallback receives KartId and the new value, so
 * KartId and the callback need to be assigned before Number is edited.
 */
using System;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Timing
{
    public class AllocatedKartViewModel : NotifyObject
    {
        private string _number;
        private bool _txUnassigned;
        private string _numberBgColour;
        private string _numberFgColour;
        private bool _kartUnassigned;

        public int KartId { get; set; }

        public string Number
        {
            get { return _number; }
            set
            {
                if (Set(ref _number, value))
                {
                    // Reached only when Set reports a change, so assigning the same number again
                    // does not call back; a null callback is skipped.
                    NumberChangedCallback?.Invoke(KartId, value);
                }
            }
        }

        public Action<int, string> NumberChangedCallback { get; set; }

        public string Name { get; set; }

        public bool TxUnassigned
        {
            get { return _txUnassigned; }
            set { Set(ref _txUnassigned, value); }
        }

        public bool KartUnassigned
        {
            get { return _kartUnassigned; }
            set { Set(ref _kartUnassigned, value); }
        }

        public string NumberBgColour
        {
            get { return _numberBgColour; }
            set {Set(ref _numberBgColour, value);}
        }

        public string NumberFgColour
        {
            get { return _numberFgColour; }
            set {Set(ref _numberFgColour, value);}
        }
    }
}
