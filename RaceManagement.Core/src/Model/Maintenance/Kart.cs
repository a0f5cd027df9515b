using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Maintenance
{
    public class Kart : IEntity
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public Kart()
        {
            // The log starts empty so TransponderNumber can be read on a new kart without a null
            // check.
            _transponderLog = new Dictionary<DateTime, int>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Id in the timing database
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// Kart number
        /// </summary>
        public virtual string Number { get; set; }

        /// <summary>
        /// Name of the driver
        /// </summary>
        public virtual string Name { get; set; }

        /// <summary>
        /// the class that this driver belongs to
        /// </summary>
        public virtual RaceClass Class { get; set; }

        public virtual string ChassisNumber { get; set; }

        public virtual string EngineNumber { get; set; }

        /// <summary>
        /// Maps the moment an assignment takes effect to the transponder number. Entries keyed in
        /// the future are ignored until their time arrives.
        /// </summary>
        private IDictionary<DateTime, int> _transponderLog;

        public virtual IDictionary<DateTime, int> TransponderLog
        {
            get { return _transponderLog; }
            // The setter is protected so the persistence layer can replace the collection while
            // callers only edit its contents.
            protected set { _transponderLog = value; }
        }
        
        /// <summary>
        /// when the kart was last refueled
        /// </summary>
        public virtual DateTime? LastRefueled { get; set; }
        
        /// <summary>
        /// the total amount of laps complete on the kart when it was refueled
        /// </summary>
        public virtual int LapsAtLastRefuel { get; set; }
        
        /// <summary>
        /// the total runtime of the kart when it was refueled
        /// </summary>
        public virtual TimeStamp RunTimeAtLastRefuel { get; set; }

        /// <summary>
        /// any notes about the kart
        /// </summary>
        public virtual string Notes { get; set; }

        /// <summary>
        /// whether the kart has been archived/deleted from the maintenance system
        /// </summary>
        public virtual bool Archived { get; set; }
        
        /// <summary>
        /// is the kart available for use
        /// </summary>
        public virtual bool IsAvailable { get; set; }
        
        /// <summary>
        /// what is the transponder number assigned to the kart
        /// </summary>
        public virtual int TransponderNumber
        {
            // Returns the most recent assignment whose time is not after local now, or 0 when none
            // applies. For example, entries at 09:00→101 and 12:00→205 give 101 at 11:00 and 205
            // at 13:00.
            get
            {
                // Compared against DateTime.Now, so the log keys are expected in local time.
                return TransponderLog.Where(x => x.Key <= DateTime.Now)
                .OrderByDescending(x => x.Key)
                .Select(x => x.Value)
                .FirstOrDefault();
            }
        }

        /// <summary>
        /// the background colour of the kart number based on the class
        /// </summary>
        public virtual string NumberBgColour { get { return Class.NumberBgColour; } }
        
        /// <summary>
        /// the foreground colour of the kart number based on the class
        /// </summary>
        public virtual string NumberFgColour { get { return Class.NumberFgColour; } }


        #endregion


    }
}
