/*
 * Broker command names in lowercase, numbered implicitly from unknown at 0 to custom at 17.
 * Inserting or reordering a member changes the value of every member after it.
 */
using log4net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;
using BravaTia.Server.Utils;
using BravaTia.Server.DAL;
using BravaTia.Shared;

namespace BravaTia.Server.Enums
{
    public enum BrokerCommands
    {
      unknown, status, data_inquiry, start, stop, reread, save_option_file,
               reset_license_file, reset_option_file, fetch_file, remove_license,
               denial, remove_few_licenses, upload_license_file, upload_license_file_reread,
               upload_license_file_restart, restart, custom
    };
}
