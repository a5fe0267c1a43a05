// Stand-in for the Flash ExternalInterface bridge: hands the host's calls to the stand-in control
// and raises ExternalInterfaceCall for the calls its movie makes.
namespace Flash.External {
    using System;
    using AxShockwaveFlashObjects;

    public delegate object ExternalInterfaceCallEventHandler(object sender, ExternalInterfaceCallEventArgs e);

    public class ExternalInterfaceCall {
        public string FunctionName;
        public object[] Arguments;
    }

    public class ExternalInterfaceCallEventArgs: EventArgs {
        public ExternalInterfaceCall FunctionCall;
    }

    public class ExternalInterfaceProxy {
        private AxShockwaveFlash flashControl;

        public event ExternalInterfaceCallEventHandler ExternalInterfaceCall;

        public ExternalInterfaceProxy(AxShockwaveFlash flashControl) {
            this.flashControl = flashControl;
            this.flashControl.FlashCall += new Func<string, object[], object>(this.flashControl_FlashCall);
        }

        /// <summary>
        /// Hands the name and arguments straight to the control. The Flash bridge instead encodes
        /// them as an XML invoke request and decodes the XML answer.
        /// </summary>
        public object Call(string functionName, params object[] arguments) {
            return this.flashControl.CallFunction(functionName, arguments);
        }

        private object flashControl_FlashCall(string functionName, object[] arguments) {
            if (this.ExternalInterfaceCall == null) {
                return null;
            }
            ExternalInterfaceCallEventArgs e = new ExternalInterfaceCallEventArgs();
            e.FunctionCall = new ExternalInterfaceCall { FunctionName = functionName, Arguments = arguments };
            return this.ExternalInterfaceCall(this, e);
        }
    }
}
