/*
 * Holds an official's editable name, signature images and selected image for a Caliburn.Micro view
 * to bind to. Setting the name passes the new value to an optional NameChanged callback. It also
 * raises change notifications for the two name-derived flags, so image controls enable only once
 * the name is non-blank. Adding an image delegates to a supplied async factory and selects what it
 * returns.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Promoters
{
    public class OfficialViewModel : NotifyObject
    {
        public int Id { get; set; }
        private SignatureImageViewModel _selectedSignatureImage;
        private string _signatureImageName;
        private string _officialName;

        public string OfficialName
        {
            get { return _officialName; }
            set
            {
                Set(ref _officialName, value);
                // NameChanged is invoked on every assignment, not only when the stored value
                // changes.
                if (NameChanged != null)
                {
                    NameChanged(this.OfficialName);
                }
                // These flags are computed from OfficialName and have no setter, so without these
                // notifications a bound view would keep its old enabled state.
                NotifyOfPropertyChange(nameof(this.CanAddSignatureImage));
                NotifyOfPropertyChange(nameof(this.EnableSignatureImages));
            }
        }

        public Action<string> NameChanged { get; set; }

        public Func<Task<SignatureImageViewModel>> AddSignatureImageFunc{get;set;}

        public IObservableCollection<SignatureImageViewModel> SignatureImages { get; set; }

        public bool EnableSignatureImages { get { return !string.IsNullOrWhiteSpace(this.OfficialName); } }

        /// <summary>
        /// A name of only whitespace, such as "  ", counts as blank and keeps adding disabled.
        /// </summary>
        public bool CanAddSignatureImage { get { return !string.IsNullOrWhiteSpace(this.OfficialName); } }

        public async Task AddSignatureImage()
        {
            if (AddSignatureImageFunc != null)
            {
                var sigImage = await AddSignatureImageFunc();
                // A null result leaves the current selection unchanged. With no factory set, the
                // method does nothing.
                if (sigImage != null)
                {
                    this.SelectedSignatureImage = sigImage;
                }
            }
        }

        public string SignatureImageName
        {
            get { return _signatureImageName; }
            set { Set(ref _signatureImageName, value); }
        }

        public SignatureImageViewModel SelectedSignatureImage
        {
            get { return _selectedSignatureImage; }
            set { Set(ref _selectedSignatureImage, value); }
        }


    }
}
