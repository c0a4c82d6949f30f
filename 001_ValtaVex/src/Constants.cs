/*
 * Holds the local bind address, read from the sys_ip app setting.
 */
using System;
using System.Security.Cryptography;
using System.Configuration;

namespace ValtaVex
{
    partial class Constants
    {
        public static string sys_ip = ConfigurationManager.AppSettings["sys_ip"];
    }
}
