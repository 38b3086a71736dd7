/*
 * Holds the fields bound from a setup request. These cover the server URL, the data folder choice
 * and path, and the account to log on as. It also has client credentials, flags for updating
 * passwords and a separate MtAuth username. Every property is a plain get/set with no validation
 * or logic.
 */
using Autofac;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Setup
{
    public class SetupPostViewModel
    {
        public string ServerUrl { get; set; }
        public string DataFolderOption { get; set; }
        public string DataFolder { get; set; }
        public string LogOnAs { get; set; }
        public string ClientUsername { get; set; }
        public string ClientPassword { get; set; }
        public bool UpdateClientPassword { get; set; }
        public bool UpdatePassword { get; set; }
        public bool LogOnAsFollowingMtAuth { get; set; }
        public string ClientUsernameMtAuth { get; set; }
    }
}
