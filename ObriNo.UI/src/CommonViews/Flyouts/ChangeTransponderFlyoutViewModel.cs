/*
 * Drives a flyout that maps a kart number to a transponder number through the timing service. Show
 * takes the kart-to-transponder map, resets the inputs and loads the known transponders into a
 * dictionary. Those two lookups back the IDataErrorInfo validation, and the map also backs the
 * check in ApplyChange. Pressing Enter in the view moves focus to the first empty input, or
 * applies the change once both inputs are filled. The flyout closes only when the service accepts
 * the update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;
using Command = ObriNoService.Contracts.Command;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class ChangeTransponderFlyoutViewModel : FlyoutBaseViewModel, IChangeTransponderFlyoutViewModel, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;

        public ChangeTransponderFlyoutViewModel( ITimingServiceClient timingServiceClient )
            : base( "ChangeTransponde", "Change Transponder" )
        {
            _timingServiceClient = timingServiceClient;
        }

        private string _errorMessage;

        public string KartNumber
        {
            get { return _kartNumber; }
            set { Set( ref _kartNumber, value ); }
        }

        public int TransponderNumber
        {
            get { return _transponderNumber; }
            set { Set( ref _transponderNumber, value ); }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { Set( ref _errorMessage, value ); }
        }

        private string _kartNumber;
        /// <summary>
        /// Supplied by Show; its keys are the kart numbers that validation and ApplyChange accept.
        /// </summary>
        private IDictionary<string, int> _transponderMap;

        private int _transponderNumber;
        /// <summary>
        /// Maps TransponderId to LongNumber for transponders with a positive LongNumber; validation
        /// checks TransponderNumber against its keys.
        /// </summary>
        private Dictionary<int, int> _transponders;

        public async Task Show( int sessionId, IDictionary<string, int> transponderMap, int? transponderNumber = null )
        {
            _transponderMap = transponderMap;
            KartNumber = string.Empty;
            // When no number is passed the field starts at 0, which OnKeyPress treats as not yet
            // entered.
            TransponderNumber = transponderNumber ?? 0;
            ErrorMessage = string.Empty;
            try
            {
                var response = await _timingServiceClient.GetTransponders( false );
                if ( response.Success )
                {
                    // ToDictionary throws on a repeated TransponderId. The catch below absorbs
                    // that, as it does a failed call, and leaves the dictionary as it was.
                    _transponders = response.Transponders
                                            .Where( t => t.LongNumber > 0 )
                                            .ToDictionary( x => x.TransponderId,
                                                x => x.LongNumber );
                }
            }
            catch ( Exception )
            {
            }

            // The flyout opens whether or not loading the transponders succeeded.
            IsOpen = true;
        }

        /// <summary>
        /// Bindings ask for an error by property name, and a null result marks the value as valid.
        /// </summary>
        public string this[ string columnName ] => getError( columnName );

        public string Error { get; private set; }

        private string getError( string columnName )
        {
            string result = null;

            // Only KartNumber and TransponderNumber are checked; any other name yields null.
            switch ( columnName )
            {
                case "KartNumber":
                    if ( string.IsNullOrWhiteSpace( KartNumber ) )
                    {
                        result = "Please enter kart number";
                    }
                    else if ( !_transponderMap.ContainsKey( KartNumber ) )
                    {
                        result = "Kart number not founnd";
                    }

                    break;

                case "TransponderNumber":
                    if ( !_transponders.ContainsKey( TransponderNumber ) )
                    {
                        result = "Transponder number not found";
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Raised to ask the view to focus the kart number; its value is not used.
        /// </summary>
        public bool FocusKartNumber => true;

        /// <summary>
        /// Raised to ask the view to focus the transponder number; its value is not used.
        /// </summary>
        public bool FocusTransponderNumber => true;

        public async Task OnKeyPress( ActionExecutionContext context )
        {
            if ( context.EventArgs is KeyEventArgs eventArgs && eventArgs.Key == Key.Return )
            {
                if ( string.IsNullOrWhiteSpace( KartNumber ) )
                {
                    NotifyOfPropertyChange( "FocusKartNumber" );
                }
                else if ( TransponderNumber == 0 )
                {
                    NotifyOfPropertyChange( "FocusTransponderNumber" );
                }
                else
                {
                    await ApplyChange();
                }
            }
        }

        public async Task ApplyChange()
        {
            ErrorMessage = string.Empty;
            try
            {
                // OnKeyPress only checks that KartNumber is not blank, so this lookup is what
                // keeps an unknown kart from reaching the service.
                if ( !_transponderMap.ContainsKey( KartNumber ) )
                {
                    ErrorMessage = "Kart not found";
                    return;
                }

                var response = await _timingServiceClient.UpdateTransponderMap( KartNumber, TransponderNumber );
                if ( !response.Success )
                {
                    ErrorMessage = "Unable to assign transponder, " + response.Error;
                    return;
                }

                // The flyout closes only after the service reports success; if the call throws, it
                // stays open and ErrorMessage stays empty.
                IsOpen = false;
            }
            catch ( Exception )
            {
            }
        }
    }
}
