/*
 * Holds one status snapshot: a last key number, a record count, an open flag and three presence
 * flags. Values arrive through the full constructor, the property setters, or SetStatusData, which
 * sets only the three presence flags from a bit mask and leaves the other three values as they
 * were.
 */
namespace TorleTor
{
    public class StatusData
    {
        #region Public Methods

        /// <summary>
        /// Copies every argument straight into its field, with no range checks, so negative counts
        /// are kept as given.
        /// </summary>
        public StatusData(int lastKeyNo, int recordCount, bool isOpen, bool hasRelayBoard, bool hasDoorSensor, bool hasAcknowledge)
        {
            _lastKeyNo = lastKeyNo;
            _recordCount = recordCount;
            _isOpen = isOpen;
            _hasRelayBoard = hasRelayBoard;
            _hasDoorSensor = hasDoorSensor;
            _hasAcknowledge = hasAcknowledge;
        }
        
        /// <summary>
        /// Leaves the numbers at 0 and the flags at false until properties or SetStatusData fill
        /// them.
        /// </summary>
        public StatusData()
        {
        }

        #endregion Public Methods

        #region Private Data

        private bool _hasAcknowledge;
        private bool _hasDoorSensor;
        private bool _hasRelayBoard;
        private bool _isOpen;
        private int _lastKeyNo;
        private int _recordCount;

        #endregion Private Data

        #region Public Properties

        public int LastKeyNo
        {
            set
            {
                _lastKeyNo = value;
            }
            get
            {
                return this._lastKeyNo;
            }
        }

        public int RecordCount
        {
            set
            {
                _recordCount = value;
            }
            get
            {
                return this._recordCount;
            }
        }

        public bool IsOpen
        {
            set
            {
                _isOpen = value;
            }
            get
            {
                return this._isOpen;
            }
        }

        public bool HasRelayBoard
        {
            set
            {
                _hasRelayBoard = value;
            }
            get
            {
                return this._hasRelayBoard;
            }
        }

        public bool HasDoorSensor
        {
            set
            {
                _hasDoorSensor = value;
            }
            get
            {
                return this._hasDoorSensor;
            }
        }

        public bool HasAcknowledge
        {
            set
            {
                _hasAcknowledge = value;
            }
            get
            {
                return this._hasAcknowledge;
            }
        }

        #endregion Public Properties

        /// <summary>
        /// Each flag is true when its bit is clear. For example, 5 (bits 1 and 4 set) gives
        /// HasRelayBoard false, HasDoorSensor true and HasAcknowledge false; bits above 4 are
        /// ignored.
        /// </summary>
        public void SetStatusData(int strStatusData)
        {
            HasRelayBoard = (strStatusData & 1) == 0;
            HasDoorSensor = (strStatusData & 2) == 0;
            HasAcknowledge = (strStatusData & 4) == 0;
        }
    }
}
