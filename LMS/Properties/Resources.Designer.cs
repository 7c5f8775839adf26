namespace DesktopLicenseServer.Properties
{
    /// <summary>
    ///   A strongly-typed resource class: cert is the certificate whose key signs licence responses.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                    resourceMan = new global::System.Resources.ResourceManager("DesktopLicenseServer.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static byte[] cert
        {
            get
            {
                return ((byte[])(ResourceManager.GetObject("cert")));
            }
        }
    }
}
