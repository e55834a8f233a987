/*
 * Models the lines of a license option file as typed commands. OptCommand holds a command's own ID
 * and the ID of the option file it came from. OptComment and OptUnrecognized derive from it
 * directly; the others derive from OptCommandWithEntity or OptFeatureCommand. Each class pairs a
 * parameterless constructor with one that forwards an OptionFile to the base. Each adds at most
 * one value: raw line text, a license count, or a number of seconds or hours.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class OptCommand : IOptCommand
    {
	    protected int? _id;
	    /// <summary>
	    /// Stores the file's ID rather than a reference to the OptionFile, and stays null for
	    /// commands built without a file.
	    /// </summary>
	    private int? _optFileId = null;
    
        public virtual int? ID
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }

        }

        public virtual int? OptFileId
        {
            get
            {
                return _optFileId;
            }
            set
            {
                _optFileId = value;
            }
        }

        public OptCommand()
        {
            _optFileId = null;
        }

        /// <summary>
        /// optFile must not be null, because its ID is read here. The int ID is widened to int?, so
        /// a file with ID 7 gives OptFileId 7.
        /// </summary>
        public OptCommand(OptionFile optFile)
        {
            _optFileId = optFile.ID;
        } 
    }

    /// <summary>
    /// Keeps a comment line from the option file as raw text in Line.
    /// </summary>
    public class OptComment : OptCommand
    {
        private string _strLine;

        public OptComment()
        {
        }

        public OptComment(OptionFile optFile): base(optFile)
        {
        }

        public virtual string Line
        {
            get { return _strLine; }
            set { _strLine = value; }
        }
    }

    /// <summary>
    /// Adds nothing but its two constructors, as do the five classes that follow it; the type alone
    /// tells these commands apart here.
    /// </summary>
    public class OptExcluded : OptCommandWithEntity
    {
        public OptExcluded()
        {
        }

        public OptExcluded(OptionFile optFile)
            : base(optFile)
        {
        }
    }

    public class OptExcludeAll : OptCommandWithEntity
    {
        public OptExcludeAll()
        {
        }

        public OptExcludeAll(OptionFile optFile)
            : base(optFile)
        {
        }
    }

    public class OptExcludeBorrow : OptCommandWithEntity
    {
        public OptExcludeBorrow()
        {
        }   

        public OptExcludeBorrow(OptionFile optFile)
            : base(optFile)
        {
        }
    }

    public class OptIncluded : OptCommandWithEntity
    {
        public OptIncluded()
        {
        }

        public OptIncluded(OptionFile optFile)
            : base(optFile)
        {
        }
    }

    public class OptIncludeAll : OptCommandWithEntity
    {
        public OptIncludeAll()
        {
        }

        public OptIncludeAll(OptionFile optFile)
            : base(optFile)
        {
        }
    }

    public class OptIncludeBorrow : OptCommandWithEntity
    {
        public OptIncludeBorrow()
        {
        }

        public OptIncludeBorrow(OptionFile optFile)
            : base(optFile)
        {
        }
    }

    /// <summary>
    /// NSeconds holds a number of seconds.
    /// </summary>
    public class OptLinger : OptFeatureCommand
    {
        private int _nSeconds;

        public OptLinger()
        {
        }

        public OptLinger(OptionFile optFile)
            : base(optFile)
        {
        }

        public virtual int NSeconds
        {
            get { return _nSeconds; }
            set { _nSeconds = value; }
        }
    }

    /// <summary>
    /// NumLic holds a license count.
    /// </summary>
    public class OptMax : OptCommandWithEntity
    {
        private int _numLic;

        public OptMax()
        {
        }

        public OptMax(OptionFile optFile)
            : base(optFile)
        {
        }

        public virtual int NumLic
        {
            get { return _numLic; }
            set { _numLic = value; }
        }
    }

    /// <summary>
    /// NHours holds a number of hours.
    /// </summary>
    public class OptMaxBorrowHours : OptFeatureCommand
    {
        private int _nHours;

        public OptMaxBorrowHours()
        {
        }

        public OptMaxBorrowHours(OptionFile optFile)
            : base(optFile)
        {
        }

        public virtual int NHours
        {
            get { return _nHours; }
            set { _nHours = value; }

        }
    }

    /// <summary>
    /// NLicenses holds a number of licenses.
    /// </summary>
    public class OptMaxOverdraft : OptFeatureCommand
    {
        private int _nLicenses;

        public OptMaxOverdraft()
        {
        }

        public OptMaxOverdraft(OptionFile optFile)
            : base(optFile)
        {
        }

        public virtual int NLicenses
        {
            get { return _nLicenses; }
            set { _nLicenses = value; }

        }
    }

    /// <summary>
    /// Has its own NumLic, separate from OptMax's, because the two classes are siblings rather than
    /// one deriving from the other.
    /// </summary>
    public class OptReserved : OptCommandWithEntity
    {
        private int _numLic;

        public OptReserved()
        {
        }

        public OptReserved(OptionFile optFile)
            : base(optFile)
        {
        }

        public virtual int NumLic
        {
            get { return _numLic; }
            set { _numLic = value; }
        }
    }

    /// <summary>
    /// Same shape as OptLinger, with a number of seconds in NSeconds, but kept as a separate type
    /// so the two commands stay distinct.
    /// </summary>
    public class OptTimeout : OptFeatureCommand
    {
        private int _nSeconds;

        public OptTimeout()
        {
        }

        public OptTimeout(OptionFile optFile)
            : base(optFile)
        {
        }

        public virtual int NSeconds
        {
            get { return _nSeconds; }
            set { _nSeconds = value; }
        }
    }

    /// <summary>
    /// Keeps a line as raw text in Line, like OptComment but as a type of its own.
    /// </summary>
    public class OptUnrecognized : OptCommand
    {
        private string _strLine;

        public OptUnrecognized()
        {
        }

        public OptUnrecognized(OptionFile optFile)
            : base(optFile)
        {
        }

        public virtual string Line
        {
            get { return _strLine; }
            set { _strLine = value; }
        }
    }
}
