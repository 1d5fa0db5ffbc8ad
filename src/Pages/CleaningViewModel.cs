/*
 * Holds two bindable flags and derives a third from them. Each setter announces both its own
 * change and the derived flag's change, because the derived property has no setter to do so.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Runtime.CompilerServices;


namespace TuneUP.Pages
{
    public class CleaningViewModel : INotifyPropertyChanged
    {

        public CleaningViewModel() { }

        private bool _AreCleaningButtonsEnabled = true;
        private bool _IsProUser = false;

        public bool AreCleaningButtonsEnabled
        {
            get => _AreCleaningButtonsEnabled;
            set
            {
                _AreCleaningButtonsEnabled = value;
                OnPropertyChanged();
                // Without this, bound controls would keep a stale pro-button state when only this
                // flag changes.
                OnPropertyChanged(nameof(AreProCleaningButtonsEnabled));
            }
        }

        public bool IsProUser
        {
            get => _IsProUser;
            set
            {
                _IsProUser = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(AreProCleaningButtonsEnabled));
            }
        }

        /// <summary>
        /// With buttons enabled but IsProUser false, this gives false.
        /// </summary>
        public bool AreProCleaningButtonsEnabled => AreCleaningButtonsEnabled && IsProUser;


        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name with the calling property's name when no argument is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
