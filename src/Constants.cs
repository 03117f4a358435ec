/*
 * Holds fixed strings the provisioners share: a vendor id value, the machine-wide data folder, and
 * the file names under which sealed provisioning blobs are stored.
 */
using System;

///////////////////////////////////////////////////////////////////////////////////
//                                                                               //
//  FILE: Constants.cs                                                           //
//  PURPOSE: Defines commonly accepted constants that both ASM and CS utilize    //
//                                                                               //
///////////////////////////////////////////////////////////////////////////////////
namespace FidoManager
{    
    class Constants
    {
        public const string INTEL_VENDOR_ID = "8086";

        /// <summary>
        /// Ends in a backslash so a file name can be appended directly. Each provisioner passes it
        /// to its base constructor as the storage directory.
        /// </summary>
        public static string ProgramDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Intel\\Intel(R) Online Connect\\";
        public static string UafBlobFileName = "FidoUafApplet.blob";
        public static string U2fBlobFileName = "FidoU2fApplet.blob";
    }
}
