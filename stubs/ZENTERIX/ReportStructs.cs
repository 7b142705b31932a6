// Stand-in for the report servers' ZENTERIX protocol, which no registry serves: the structs that
// DownloadHelper's reports fill in, encoded by the Wup stand-in.
using System.Collections.Generic;

namespace ZENTERIX
{
    public class UserId : Wup.Jce.JceStruct
    {
        public long lUid = 0;
        public string sGuid = "";
        public string sZenteRixUA = "";
    }

    public class Dimension : Wup.Jce.JceStruct
    {
        public string sName = "";
        public string sValue = "";
    }

    public class Metric : Wup.Jce.JceStruct
    {
        public List<Dimension> vDimension = null;
        public string sMetricName = "";
        public int eUnit = 0;
        public long iTS = 0;
        public int iSuccess = 0;
        public int iRetCode = 0;
    }

    public class MetricSet : Wup.Jce.JceStruct
    {
        public UserId tId = null;
        public List<Metric> vMetric = null;
    }

    public class ReportMobileUpdateResultReq : Wup.Jce.JceStruct
    {
        public UserId tId = null;
        public int iRuleId = 0;
        public int iType = 0;
        public string sSystemMobileInfo = "";
    }
}
