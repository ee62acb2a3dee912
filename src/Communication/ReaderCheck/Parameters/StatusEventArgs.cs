/*
 * Carries a check status and its text through an event; ToString gives "Status: X", plus " ->
 * text" when the text is not empty.
 */
using System;

namespace caltatra.DevTools.Communication.ReaderCheck.Parameters
{
    public class StatusEventArgs : EventArgs
    {
	    public CheckStatus Status;
	    public string StatusString;

	    public StatusEventArgs(CheckStatus _status, string _string ) : base()
	    {
		    Status = _status;
		    StatusString = _string;
	    }

	    public override string ToString()
	    {
		    string str = "";
		    str += "Status: " + Status.ToString();
		    // A null StatusString is not equal to "", so it still adds the arrow, with nothing
		    // after it.
		    if( StatusString != "" )
			    str += " -> " + StatusString;

		    return str;
	    }
    }
}
