/*
 * Handles member coupons: issuing one to a member, reading a coupon's state, redeeming it at a
 * depot, and paging a member's discount coupons. All of this goes through DATicket, with DAVip and
 * DADepot used for lookups. Issuing validates the code, end date, member and a coupon type, then,
 * inside one transaction, reuses or creates the header row for that type and inserts the detail
 * row linked to the member, reading it back after commit. Redeeming checks the code and depot,
 * then marks the detail row used inside a transaction, judging success by the affected-row count.
 * Each method returns the failure entity with a specific MessageInfo at the first check that
 * fails.
 */
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Public;
using Cloud.Public.BusinessLogic.enums;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.Public.Domain;
using Cloud.Public.Entity;
using CALDEREN.TalraRix.DataAccess;
using System;

namespace CALDEREN.TalraRix.BusinessLogic
{
    [ApiAttr("V+处理线下券资料")]
    public class BLTicket : BaseBusiness
    {
        /// <summary>
        /// 发放券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.ticket.add.vipticket", "发放券")]
        public CloudDataEntity AddVipTicket()
        {
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            // All five keys must be present before any lookup; begdate and enddate are later read
            // as dates and ticket_value as a decimal.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode", "ticket_code", "begdate", "enddate", "ticket_value" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                DATicket daT = new DATicket();
                DAVip da = new DAVip();
                DADepot dad = new DADepot();
                var ppTicketCode = new { ticket_code = self.GetDbObject.GetValue("ticket_code") };
                // Duplicate guard: a true result from ChkVipTicketSub with mode 0 means the code
                // is already issued, and the call stops before any write.
                if (daT.ChkVipTicketSub(db, ppTicketCode, 0))
                {
                    cloudEntity.MessageInfo = "此券已存在,请核查!";
                    return cloudEntity;
                }
                // Compare returns 0 for equal times, so an enddate exactly equal to the server
                // time is rejected as well as any earlier one.
                if (System.DateTime.Compare(self.GetDbObject.GetDateTime("enddate"), self.GetDate) <= 0)
                {
                    cloudEntity.MessageInfo = "enddate券结束日期不能小于当前时间!";
                    return cloudEntity;
                }
                string vip_id = "";
                // The single vipcode input fills both the mobile-phone and the card-number
                // conditions, so a caller may send either one.
                var VipCond = new { mobtel = self.GetDbObject.GetValue("vipcode"), vipcode = self.GetDbObject.GetValue("vipcode") };
                DbObject dbVip = da.GetExpVipUser(db, VipCond);
                // Three checks share one message: no row, an empty id, or an id of only whitespace
                // all mean the member cannot be used.
                if (dbVip == null || dbVip.Count == 0)
                {
                    cloudEntity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return cloudEntity;
                }
                if (string.IsNullOrEmpty(dbVip.GetString("id")))
                {
                    cloudEntity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return cloudEntity;
                }
                else
                {
                    vip_id = dbVip.GetString("id");
                }
                if (string.IsNullOrWhiteSpace(vip_id))
                {
                    cloudEntity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return cloudEntity;
                }
                // Passing null takes the ticket type without filter conditions. Its id keys the
                // header lookup and the detail row, and its tick_shut prefixes the stored coupon
                // value.
                DbObject dbTickType = daT.Get_vip_ticktype(db, null);
                if (dbTickType == null || dbTickType.Count == 0)
                {
                    cloudEntity.MessageInfo = "现金券类型档案不存在,请核查!";
                    return cloudEntity;
                }
                //券总表
                DbObject dbTick = daT.Get_vip_ticket(db, new { ticket_type = dbTickType.GetString("id") });
                // A fresh id is reserved before the transaction; it is used only if no header
                // exists for this type, and is otherwise replaced by the existing header's id.
                string ticket_id = self.NewId;
                // The transaction opens only after every read-only check, so rejected requests
                // never begin one, and the header and detail inserts are committed together.
                db.BeginTransaction();
                //券总表
                if (dbTick == null || dbTick.Count == 0)
                {
                    #region 添加券总表

                    // The header is created once per ticket type. Its bill_code is drawn from the
                    // form numbering on the same connection inside the transaction, and its own
                    // dates run from now to 100 years ahead, while each coupon carries its own
                    // dates.
                    DASystemFormBill daSysId = new DASystemFormBill();
                    var SQ_VIP_TICKET = new
                    {
                        id = ticket_id,//单据id
                        bill_state = 1,//单据状态
                        bill_code = daSysId.GetID(db, EnumFormType.现金券单据, self.UserId, ticket_id),//单据编号
                        bill_name = "线上接口专用券",//单据名称
                        c2 = 1,//C2 标识
                        ticket_type = dbTickType.GetString("id"),//券类型ID
                        store_control = 0,//储值控制 0不限充值款抵扣 1 充能款消费必须记录被抵扣的储值额
                        decrease_rate = 1,//递减券比率(去掉小数) 1或空，都不允递减券.
                        non_regular_price = 1,//抵扣券非正价商品 0关闭 1开启
                        center_issue = 0,//中心下发 0关闭 1开启
                        flop = 0,//翻牌开关 0关闭 1开启
                        begdate = self.GetDate,//开始日期
                        enddate = self.GetDate.AddYears(100),//结束日期
                        remark = "接口自动创建,勿删！",//备注
                        crdate = self.GetDate,//创建日期
                        cruser = self.UserName//操作员名称
                    };
                    daT.add_vip_ticket(db, SQ_VIP_TICKET);

                    #endregion
                }
                else
                {
                    // Later coupons of the same type all hang under this existing header.
                    ticket_id = dbTick.GetString("id");
                }
                // The detail id is kept so the row can be read back after commit. Below,
                // ticket_value is the type's tick_shut text followed by the coupon code, e.g. A
                // and 1001 give A1001. The request's ticket_value goes to valuepar, and begdate
                // and enddate become gettime and destime.
                string vipTicketSubID = self.NewId;
                //券明细表
                var SQ_VIP_TICKET_SUB = new
                {
                    id = vipTicketSubID,//单据明细 ID
                    state = EnumTicketStates.正常,//使用状态
                    ticket_id = ticket_id,//单据 ID
                    ticket_value = dbTickType.GetString("tick_shut") + self.GetDbObject.GetValue("ticket_code"),//券价值
                    ticket_code = self.GetDbObject.GetValue("ticket_code"),//券号
                    ticket_type = dbTickType.GetString("id"),//券类型
                    is_exchange = 0,//是否兑换券:0不是 1是
                    valuepar = self.GetDbObject.GetDecimal("ticket_value"),//参考价值
                    gettime = self.GetDbObject.GetDateTime("begdate"),//开始时间
                    destime = self.GetDbObject.GetDateTime("enddate"),//结束时间
                    parent_id = 0,//上级券ID
                    vip_id = vip_id,//VIP
                    crdate = self.GetDate,//创建日期
                    cruser = self.UserName//操作员名称
                };
                // The detail row links to ticket_id and vip_id, which ties the coupon to the
                // member resolved above.
                daT.add_vip_ticket_sub(db, SQ_VIP_TICKET_SUB);
                db.Commit();

                // The read-back uses mode 1 and runs after Commit, so the response shows the row
                // as stored.
                DbObject dbRow = daT.Get_vip_ticket_sub(db, new { id = vipTicketSubID }, 1);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(dbRow);
                cloudEntity.RecordCount = dbRow.Count;
            }
            return cloudEntity;
        }

        /// <summary>
        /// 查询券使用状态
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.ticket.get.state", "查询券使用状态")]
        public CloudDataEntity SelVipTicketState()
        {
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            // Only ticket_code is needed, and the detail lookup below runs in mode 2.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "ticket_code" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                DATicket daT = new DATicket();
                var ppTicketCode = new { ticket_code = self.GetDbObject.GetValue("ticket_code") };
                DbObject dbRow = daT.Get_vip_ticket_sub(db, ppTicketCode, 2);
                // A null or empty row means the code is unknown, giving the failure entity with
                // its own message instead of an empty success.
                if (dbRow != null && dbRow.Count > 0)
                {
                    cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                    cloudEntity.Data = JsonHelper.ModelToJson(dbRow);
                    // Fixed at 1 because the result is one DbObject row rather than an array.
                    cloudEntity.RecordCount = 1;
                }
                else
                {
                    cloudEntity.MessageInfo = "未找到指定券号!";
                }
            }
            return cloudEntity;
        }

        /// <summary>
        /// 使用券
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.ticket.edit.take", "使用券")]
        public CloudDataEntity TakeVipTicket()
        {
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            // use_date is written to the coupon as sent, while depotid is first resolved to a
            // depot record.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "ticket_code", "depotid", "use_date" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                DATicket daT = new DATicket();
                DADepot dad = new DADepot();
                var ppTicketCode = new { ticket_code = self.GetDbObject.GetValue("ticket_code") };
                // ChkVipTicketSub in mode 1 returning true rejects the code as missing or already
                // used, before any depot lookup.
                if (daT.ChkVipTicketSub(db, ppTicketCode, 1))
                {
                    cloudEntity.MessageInfo = "此券不存在或已使用,请核查!";
                    return cloudEntity;
                }
                // The whole request goes to getDepotInfo, and the id of the row it returns, not
                // the caller's depotid, is written into the coupon.
                DbObject dbDepot = dad.getDepotInfo(db, self.GetDbObject);
                if (dbDepot == null || dbDepot.Count == 0)
                {
                    cloudEntity.MessageInfo = "店铺档案不存在,请核查!";
                    return cloudEntity;
                }
                if (string.IsNullOrEmpty(dbDepot.GetString("id")))
                {
                    cloudEntity.MessageInfo = "店铺档案不存在,请核查!";
                    return cloudEntity;
                }
                // The update sets state to used, use_num to 1 and the depot, matching on
                // ticket_code only.
                db.BeginTransaction();
                int bo = daT.TakeVipTicket(db, new
                {
                    state = EnumTicketStates.已使用,//使用状态
                    use_num = 1,//填写券使用数
                    use_depotid = dbDepot.GetString("id"),//门店ID
                    use_date = self.GetDbObject.GetValue("use_date"),//设定使用时间
                    moddate = self.GetDate,//修改时间
                    moduser = self.UserName
                }, ppTicketCode//条件
                        );
                // Commit comes before the affected-row check, so an update that touched no rows is
                // still committed and then reported as already used.
                db.Commit();
                // bo is the affected-row count: any positive value counts as success, e.g. 1 when
                // the code matched one row.
                if (bo > 0)
                {
                    cloudEntity = new VelretecCloudDataEntity(true, "调用成功!", 1);
                }
                else
                {
                    cloudEntity.MessageInfo = "此券已使用!";
                }
            }
            return cloudEntity;
        }

        /// <summary>
        /// 分页查询指定会员折扣券记录
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vipdiscticket.page.get", "分页查询指定会员折扣券记录")]
        public CloudDataEntity SelVipDiscTicketByPage()
        {
            DbPageTable pt = new DbPageTable();
            CloudDataEntity cloudEntity = new VelretecCloudDataEntity(false, "调用失败!");
            // Only PageIndex is verified here; PageSize and tickState are optional.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });//验证参数是否存在
            using (var db = self.GetDbBase())
            {
                DATicket daT = new DATicket();
                DAVip da = new DAVip();
                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"));//安全校验页码参数 301安全参数范围不正确
                pt.PageIndex = self.GetDbObject.GetInt32("PageIndex");//把页码记录到DbPageTable参数
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int pageSize = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", pageSize);//安全校验每页条数参数 301安全参数范围不正确
                    if (pageSize > 0)
                        pt.PageSize = pageSize;//把每页记录到DbPageTable参数
                }
                // -1 stands when tickState is absent or empty, and is passed on as is to the
                // query.
                int tickState = -1;//券状态:0正常 1已使用 2已锁定
                if (self.GetDbObject.GetValue("tickState") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("tickState").ToString()))
                {
                    self.CheckIntParams("券状态", tickState);//安全校验参数 301安全参数范围不正确
                    tickState = self.GetDbObject.GetInt32("tickState");
                    // Values read outside 0-2 are rejected before the member lookup, e.g.
                    // tickState=3 returns the range message without querying.
                    if (tickState < 0 || tickState > 2)
                    {
                        cloudEntity.MessageInfo = "券状态tickState范围无效,请在0-2之间!";
                        return cloudEntity;
                    }

                }
                string vip_id = "";
                // Member resolution works as in issuing: vipcode is tried as both phone number and
                // card number.
                var VipCond = new { mobtel = self.GetDbObject.GetValue("vipcode"), vipcode = self.GetDbObject.GetValue("vipcode") };
                DbObject dbVip = da.GetExpVipUser(db, VipCond);
                if (dbVip == null || dbVip.Count == 0)
                {
                    cloudEntity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return cloudEntity;
                }
                if (string.IsNullOrEmpty(dbVip.GetString("id")))
                {
                    cloudEntity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return cloudEntity;
                }
                else
                {
                    vip_id = dbVip.GetString("id");
                }
                if (string.IsNullOrWhiteSpace(vip_id))
                {
                    cloudEntity.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return cloudEntity;
                }
                // A separate condition object limits the query to the resolved vip_id and
                // tickState, so no other request key reaches it.
                DbObject MyCond = new DbObject();
                MyCond.Add("vip_id", vip_id);//会员ID
                MyCond.Add("tickState", tickState);//券状态:0正常 1已使用 2已锁定
                DbPageTable pageT = daT.SelVipDiscTicketByPage(db, pt, MyCond);
                cloudEntity = new VelretecCloudDataEntity(true, "调用成功!");
                cloudEntity.Data = JsonHelper.ModelToJson(pageT.Data);
                // RecordCount comes from the page table returned by the query rather than from
                // counting Data.
                cloudEntity.RecordCount = pageT.RecordCount;

            }
            return cloudEntity;
        }
    }
}
