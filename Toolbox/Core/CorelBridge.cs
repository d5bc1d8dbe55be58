/*
 * Connects the toolbox program to the CorelDRAW that started it. The toolbar add-on puts
 * CorelDRAW's Application object into the running object table under a fixed class id
 * (ToolbarHost.EnsureActiveObject); Connect looks it up there and keeps it, and the windows learn
 * from the bridge whether CorelDRAW is connected.
 */
using System;
using System.Runtime.InteropServices;
using Corel.Interop.VGCore;

namespace BeldeRix
{
    public sealed class CorelBridge
    {
        /// <summary>
        /// The class id that the toolbar registers the application object under.
        /// </summary>
        private static readonly Guid ActiveObjectClassId = new Guid("23BC0002-82E4-4B4B-8408-99B11EFDA631");

        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(
            ref Guid classId,
            IntPtr reserved,
            [MarshalAs(UnmanagedType.IUnknown)] out object activeObject);

        private Application app;

        public CorelBridge()
        {
        }

        public CorelBridge(Application app)
        {
            this.app = app;
        }

        public bool IsConnected
        {
            get { return app != null; }
        }

        /// <summary>
        /// Throws when nothing is registered under the class id (a failing HRESULT) or the object
        /// registered there is not CorelDRAW's application; the kept object changes only on success.
        /// </summary>
        public Application Connect()
        {
            Guid classId = ActiveObjectClassId;
            object active;
            GetActiveObject(ref classId, IntPtr.Zero, out active);
            app = (Application)active;
            return app;
        }
    }
}
