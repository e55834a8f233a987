using log4net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using BravaTia.Server.Session;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Logic;
using BravaTia.Shared.VO;
using BravaTia.Server.Utils;
using BravaTia.Server.ModelUtils;
using BravaTia.Licensing.Shared;
using BravaTia.Server.DAL;
using BravaTia.Shared;

namespace BravaTia.Server.Enums
{
     /// <summary>
     /// TIME_ERROR marks a broker time fault.
     /// </summary>
     public enum BrokerState { OK, TIME_ERROR };
}
