/*
 * Broker state with two implicitly numbered values, OK (0) and TIME_ERROR (1).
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
     public enum BrokerState { OK, TIME_ERROR };
}
