/*
 * Holds one regular-expression rule as plain strings (type, target, pattern, inclusion text,
 * description) and raises PropertyChanged on each change. No pattern is compiled or checked here.
 */
using System.ComponentModel;

using BusinessLayer.Common;

namespace MSIGeneratorWPF.BAL
{
    public class RegularExpression : INotifyPropertyChanged
    {
        private RegExpType _type;
        private string _appliedTo;
        private string _regExp;
        private string _incl;
        private string _description;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every setter raises the event even when the value is unchanged.
        /// </summary>
        public RegExpType Type
        {
            get { return _type; }
            set
            {
                _type = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Type"));
            }
        }

        public string AppliedTo
        {
            get { return _appliedTo; }
            set
            {
                _appliedTo = value;
                OnPropertyChanged(new PropertyChangedEventArgs("AppliedTo"));
            }
        }

        public string RegExp
        {
            get { return _regExp; }
            set
            {
                _regExp = value;
                OnPropertyChanged(new PropertyChangedEventArgs("RegExp"));
            }
        }

        /// <summary>
        /// Left null by the four-argument constructor; only the five-argument one sets it.
        /// </summary>
        public string Incl
        {
            get { return _incl; }
            set
            {
                _incl = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Incl"));
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Description"));
            }
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, e);
        }

        /// <summary>
        /// Assigns through the setters, which call OnPropertyChanged, but no handler is attached
        /// during construction, so no event reaches anyone.
        /// </summary>
        public RegularExpression(RegExpType type, string appliedTo, string regExp, string description)
        {
            this.Type = type;
            this.AppliedTo = appliedTo;
            this.RegExp = regExp;
            this.Description = description;
        }

        /// <summary>
        /// Same as the other constructor plus the Incl string; the argument order puts incl before
        /// appliedTo.
        /// </summary>
        public RegularExpression(RegExpType type, string incl, string appliedTo, string regExp, string description)
        {
            this.Type = type;
            this.Incl = incl;
            this.AppliedTo = appliedTo;
            this.RegExp = regExp;
            this.Description = description;
        }

    }
}
