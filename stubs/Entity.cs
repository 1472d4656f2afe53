// Stand-in for the platform's entities: the API result (CloudDataEntity), the business error
// (ResultException), the base of every API class (BaseBusiness) and the enums the files name.
using Cloud.Public.Entity.system;

namespace Cloud.Public.Entity
{
    public class CloudDataEntity
    {
        public bool Success { get; set; }
        public string MessageInfo { get; set; }
        public int RecordCount { get; set; }
        public string Data { get; set; }
        public string Value { get; set; }
    }

    public class ResultException : Exception
    {
        public int Code { get; }

        public ResultException(string message, int code = 0) : base(message) { Code = code; }
    }

    public class BaseBusiness
    {
        /// <summary>The request's context, set by the host before the API method is called.</summary>
        public ApiContext self { get; set; }
    }

    public enum EnumFormType
    {
        销售管理_会员管理_会员基础资料新增 = 1001,
        销售管理_积分及会员账户_会员积分调整 = 1002,
        销售管理_积分及会员账户_会员充值 = 1003,
        现金券单据 = 1004,
        IndentCheck = 2001,
        IndentTrain = 2002,
        IndentAdjustmentOrder = 2003,
        IndentJieDiao = 2004,
        IndentCZYDDH = 2005,
        配货单 = 3001,
        调拨发货 = 3002,
        dd = 4001,
        jo = 4002,
        kq = 4003,
        pf = 4004
    }

    public enum EnumFormSureType { Auditing = 1, Reviewed = 2, RETAIL_POST = 3 }

    public enum EnumLogType2 { OV审核 = 1 }

    public enum enum_u_retail_d_type { cs = 0, vIndent = 1 }

    public enum enum_u_move_d_type { normal = 0 }

    public enum enum_u_moveplan_d_type { daycg = 0, kqcg = 1 }

    public enum enum_u_msell_d_type { normal = 0 }

    public enum enum_u_sell_d_type { 线上订单 = 7 }

    public enum enum_u_quota_d_type { 线上订单 = 7 }
}

namespace Cloud.Public.BusinessLogic.enums
{
    public enum EnumTicketStates { 正常 = 0, 已使用 = 1, 已锁定 = 2 }
}

namespace Cloud.DataService.BusinessLogic.interfaces
{
    /// <summary>The request parameters that the platform hands to its business steps (self.Params).</summary>
    public interface IParams { }
}
