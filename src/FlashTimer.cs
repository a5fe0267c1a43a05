namespace Venus_Step_Tracker {
    using System;
    using AxShockwaveFlashObjects;
    using Flash.External;

    /// <summary>
    /// One running timer: its movie, the proxy that talks to it and the times its status is
    /// computed from.
    /// </summary>
    public class FlashTimer {
        public string timerTitle;
        public DateTime startDate;
        public DateTime finishDate;
        public string timerID;
        public ExternalInterfaceProxy proxy;
        public AxShockwaveFlash flashInstance;
    }
}
