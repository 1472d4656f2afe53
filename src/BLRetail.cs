/*
 * Records a submitted sale as an order, then as a posted retail bill. When the selling store and
 * the shipping store differ, it also creates a stock transfer between them. AddRetail checks the
 * request body, resolves both stores and an optional member, and then writes the order header,
 * lines, employee shares and payments inside one transaction on a single DbBase, and confirms the
 * order. It passes that db handle to the private converters, which read the stored order back
 * through GetOrder and GetOrderSub, so they only work after those rows exist in the same
 * transaction. The converters make no Commit or Rollback calls of their own: they report through a
 * CloudDataEntity, and AddRetail commits or rolls back on that result.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.Public.Domain;
using Cloud.Public.DataAccess;
using Cloud.Public.DataAccess.system;
using Cloud.DataService;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using CALDEREN.TalraRix.DataAccess;
using Cloud.Public.BusinessLogic.system;
using Cloud.Public.BusinessLogic;
using Cloud.Public.BusinessLogic.domain;

namespace CALDEREN.TalraRix.BusinessLogic {
    /// <summary>
    /// Holds the one API-exposed operation, AddRetail, and the private helpers it drives. None of
    /// the helpers opens a connection: each takes the caller's DbBase, so all their writes join the
    /// transaction AddRetail started.
    /// </summary>
    [ApiAttr("V+生成线下销售单")]
    public class BLRetail : BaseBusiness {
        #region 销售单
        /// <summary>
        /// Business-rule failures come back as a result object rather than an exception, with a
        /// message naming the check that failed. The checks are a duplicate code, an unknown store,
        /// member, SKU, payment method or employee, a future date, a failed insert, a balance check
        /// or a failed conversion. Every check that needs no writes runs before BeginTransaction,
        /// so those exits leave the database untouched.
        /// </summary>
        [ApiAttr("velretec.retail.add.retail", "销售单生成")]
        public CloudDataEntity AddRetail() {
            // Starts as a failure with the generic text and 0 as its third value. Every exit below
            // either sets MessageInfo on this object or replaces it with a new one, so the generic
            // text is never what a caller finally sees.
            VelretecCloudDataEntity cde = new VelretecCloudDataEntity(false, "调用失败!", 0);
            #region 参数校验
            // Only the presence of these keys is checked here. Keys read later, such as vip_sign,
            // vipcode, selltype, salestype, comment and NoRetailCheck, are optional, and each
            // later step decides on its own what an empty value means.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject,
            new[]{
                "retail",
                "depotid",
                "setdepotid",
                "setdate",
                "s_sums",
                "fcalcsums",
                "retailSubModel",
                "retailSkfsModel",
                "retailEmployeeModel"
            });
            #endregion
            // The using block disposes the connection on every return path, including the many
            // early exits before BeginTransaction and any exception that escapes the converters.
            using (DbBase db = self.GetDbBase()) {
                // These DAO and helper objects hold no state between calls here; each call
                // receives db explicitly, which is what keeps the reads and writes on the same
                // connection and transaction.
                DARetail dao = new DARetail();
                DADepot doDepot = new DADepot();
                DAVip doVip = new DAVip();
                BLRefreshSummary blSum = new BLRefreshSummary();
                // The incoming "retail" value is used as the order's code and as the key for both
                // duplicate checks. Resubmitting the same value is therefore rejected whether it
                // already produced an order or a retail bill.
                string retail = self.GetDbObject.GetString("retail");
                // The order check comes first, so a value that already exists as both an order and
                // a retail bill reports the order message.
                if (dao.ExistsOrder(db, new { id = retail })) {
                    cde.MessageInfo = retail + "此单已生成订单!"; return cde;
                }
                if (dao.ExistsRetail(db, new { id = retail })) {
                    cde.MessageInfo = retail + "此单已生成销售单!"; return cde;
                }
                #region
                // The selling store is looked up from the whole request body. The shipping store
                // lookup below builds a fresh DbObject carrying setdepotid under the key depotid,
                // so the same getDepotInfo call serves both stores.
                DbObject en_dpt = doDepot.getDepotInfo(db, self.GetDbObject);
                // A null result, an empty record and a record without an id all count as "store
                // not found" and end the call before any write.
                if (en_dpt == null || en_dpt.Count == 0) { cde.MessageInfo = "订单所属店铺不存在,请核查!"; return cde; }
                if (string.IsNullOrEmpty(en_dpt.GetString("id"))) { cde.MessageInfo = "订单所属店铺不存在,请核查!"; return cde; }
                // From here on depot holds the store's internal id rather than the incoming code.
                // That id goes into the order header and is compared with setdepot to decide
                // whether a transfer is needed.
                string depot = en_dpt.GetString("id");
                var any = new DbObject();
                any.Add("depotid", self.GetDbObject.GetString("setdepotid"));
                // en_dpt and en_setdpt are kept whole because the transfer helpers read
                // merchant_id from them to set the source and target of the transfer.
                DbObject en_setdpt = doDepot.getDepotInfo(db, any);
                if (en_setdpt == null || en_setdpt.Count == 0) { cde.MessageInfo = "订单发货店铺不存在,请核查!"; return cde; }
                if (string.IsNullOrEmpty(en_setdpt.GetString("id"))) { cde.MessageInfo = "订单发货店铺不存在,请核查!"; return cde; }
                string setdepot = en_setdpt.GetString("id");
                // Stays empty for a non-member sale. The stored-value payment branches later treat
                // an empty value as "no member" and refuse those payment methods.
                string vipuser = string.Empty;
                #endregion
                #region 校验会员
                // A member is resolved only when vip_sign is non-empty; any non-empty value
                // triggers the lookup. vipcode is then mandatory and is passed both as mobtel and
                // as vipcode, so the submitted value can match either a phone number or a card
                // number.
                if (!string.IsNullOrEmpty(self.GetDbObject.GetString("vip_sign"))) {
                    if (string.IsNullOrEmpty(self.GetDbObject.GetString("vipcode"))) {
                        cde.MessageInfo = "vip_sign不为空,需要传vipcode,但vipcode为空,请核查!"; return cde;
                    }
                    var anyvip = new { mobtel = self.GetDbObject.GetString("vipcode"), vipcode = self.GetDbObject.GetString("vipcode") };
                    DbObject en_vip = doVip.GetExpVipUser(db, anyvip);
                    // Three separate checks reject a missing record, a record without an id and an
                    // id made only of whitespace, all with the same message.
                    if (en_vip == null || en_vip.Count == 0) { cde.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!"; return cde; }
                    if (string.IsNullOrEmpty(en_vip.GetString("id"))) { cde.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!"; return cde; }
                    vipuser = en_vip.GetString("id");
                    if (string.IsNullOrWhiteSpace(vipuser)) { cde.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!"; return cde; }
                }

                #endregion
                #region 参数传递及多表校验
                // The three detail lists arrive as JSON text inside the body and are parsed into
                // DbArray here. Each element is then handled as a DbObject in the loops below.
                DbArray model_sub = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSubModel").ToString());
                DbArray model_skfs = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSkfsModel").ToString());
                DbArray model_emp = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailEmployeeModel").ToString());
                // Each line of each list must carry the named fields. Lines may also carry a
                // comment, which is read with GetValue later but is not required.
                DAHelp.CheckContainsPram(model_sub, new[] { "clothingid", "nums", "xprice", "sprice", "fcalcprice", "discount" });
                DAHelp.CheckContainsPram(model_skfs, new[] { "skfs", "sums" });
                DAHelp.CheckContainsPram(model_emp, new[] { "employeeid", "amount" });
                //商品
                foreach (DbObject item in model_sub) {
                    if (!dao.ExistsSku(db, new { id = item.GetValue("clothingid") })) {
                        cde.MessageInfo = item.GetValue("clothingid") + ":此商品不存在!";
                        return cde;
                    }
                }
                //收款方式
                foreach (DbObject item in model_skfs) {
                    if (!dao.ExistsSkfs(db, new { name = item.GetValue("skfs") })) {
                        cde.MessageInfo = item.GetValue("skfs") + ":此收款方式不存在!";
                        return cde;
                    }
                }
                //营业员
                foreach (DbObject item in model_emp) {
                    if (!dao.ExistsEmploye(db, new { code = item.GetValue("employeeid") })) {
                        cde.MessageInfo = item.GetValue("employeeid") + ":此营业员不存在!";
                        return cde;
                    }
                }
                #endregion
                // The document date may equal the current time but not be later. DateTime.Compare
                // returns a positive number only when setdate is strictly after self.GetDate.
                DateTime setdate = self.GetDbObject.GetDateTime("setdate");
                if (DateTime.Compare(setdate, self.GetDate) > 0) { cde.MessageInfo = "setdate单据日期不能大于当前时间!"; return cde; }
                // Every insert and update from here to the end shares this transaction. The writes
                // become permanent only through the Commit calls in the NoRetailCheck branch and
                // the final success branch.
                db.BeginTransaction();
                DASystemFormBill dao_Code = new DASystemFormBill();
                #region 生成销售单
                // id keys the order header and every child row written below. enid is stored only
                // as the header's boxid.
                string id = self.NewId;
                string enid = self.NewId;
                // The header takes the incoming code, the resolved store ids, the member id (empty
                // for non-members), states 0 and zero print and upload counters. No totals are set
                // here; the converters later read the order's totals back from the stored record.
                var en = new {
                    id = id,
                    states = 0,
                    boxid = enid,
                    code = retail,
                    selltype = self.GetDbObject.GetString("selltype"),
                    salestype = self.GetDbObject.GetString("salestype"),
                    type = enum_u_retail_d_type.cs,
                    depot_id = depot,
                    setdepot_id = setdepot,
                    vipuser_id = vipuser,
                    set_date = setdate,
                    system_date = self.GetDate,
                    comment = self.GetDbObject.GetString("comment"),
                    print_num = 0,
                    upload_statu = 0,
                    create_date = self.GetDate,
                    create_name = self.UserName,
                    create_id = self.UserId,
                };
                // The header must exist before the detail, employee and payment rows, because each
                // of those is written with order_id = id.
                dao.addOrder(db, en);
                // Clears any detail rows stored under the new order id before the inserts below,
                // so the refresh that follows counts only this request's lines.
                dao.delOrderSub(db, id);
                #endregion
                #region 订单子表记录
                foreach (DbObject item in model_sub) {
                    // Each line stores xprice as j_cost and sets emp_id to 0, since employee
                    // shares go to a separate table. fssums is fcalcprice times nums: fcalcprice
                    // 59.90 and nums 3 give 179.70.
                    var en_sub = new {
                        id = self.NewId,
                        states = 0,
                        order_id = id,
                        clothing_id = item.GetValue("clothingid"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("xprice"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("sprice"),
                        fcalcprice = item.GetValue("fcalcprice"),
                        fssums = Convert.ToDecimal(item.GetValue("fcalcprice")) * Convert.ToInt32(item.GetValue("nums")),
                        emp_id = 0,
                        comment = item.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                    };
                    // An insert count of zero or less rolls back everything written so far, header
                    // included, and names the SKU that failed.
                    int resint = dao.insertOrderSub(db, en_sub);
                    if (resint <= 0) {
                        db.Rollback();
                        cde.MessageInfo = "订单明细SKU：" + item.GetValue("clothingid") + "记录失败!";
                        return cde;
                    }
                }
                #endregion
                #region 刷新订单表尾统计金额
                // Runs only after every detail line is inserted, so the footer totals it refreshes
                // cover all lines of the order.
                blSum.RefreshOrderFooter(db, id);
                #endregion
                #region u_orderemp营业员规则
                // Removes any employee rows for the order before inserting. Each employee line
                // becomes one row, with its amount stored as sums.
                dao.delOrderEmp(db, new { order_id = id });
                foreach (DbObject item in model_emp) {
                    var en_emp = new {
                        id = self.NewId,
                        order_id = id,
                        emp_id = item.GetValue("employeeid"),
                        sums = item.GetValue("amount"),
                        comment = item.GetValue("comment"),
                        cr_name = self.UserName,
                        cr_date = self.GetDate,
                    };
                    // A failed employee insert also rolls back the whole order, and the message
                    // names the employee code.
                    int resint = dao.insertOrderEmp(db, en_emp);
                    if (resint <= 0) {
                        db.Rollback();
                        cde.MessageInfo = "收款明细营业员：" + item.GetValue("employeeid") + "记录失败!";
                        return cde;
                    }
                }
                #endregion
                #region 刷新零售单汇总表
                // Runs after both the detail and employee rows exist, so the order summary it
                // works from includes them.
                dao.getSubSummany(db, id);
                #endregion
                #region 订单付款方式子表
                // Lines with a zero amount are skipped entirely: not checked, not stored, not
                // deducted. The two stored-value method names need a resolved member and a balance
                // check before their row is written.
                foreach (DbObject item in model_skfs) {
                    // For 储值支付, check_balance compares the amount with the member's stored value
                    // for this order. Because the check runs inside the loop, lines already
                    // inserted are undone by the rollback when it fails.
                    if (item.GetString("skfs") == "储值支付" && item.GetDecimal("sums") != 0) { //减去储值
                        if (string.IsNullOrEmpty(vipuser)) {
                            db.Rollback();
                            cde.MessageInfo = "[vip_sign]校验是否传VIP参数未传，系统不获取VIP信息，但订单收款方式[储值支付]需要校验VIP的对应储值余额,请检查参数有效性!";
                            return cde;
                        }
                        if (!dao.check_balance(db, id, vipuser, item.GetDecimal("sums"))) {
                            db.Rollback();
                            cde.MessageInfo = "使用储值不能大于储值余额";
                            return cde;
                        }
                    }
                    // 储值抵扣 follows the same pattern but uses check_waysums. Example: lines {现金,
                    // 100}, {储值支付, 0}, {储值抵扣, 20} insert the 现金 row, skip 储值支付 without any member
                    // check, then require a member, run check_waysums for 20, insert the row and
                    // write zt_sums = 20 to the order.
                    if (item.GetString("skfs") == "储值抵扣" && item.GetDecimal("sums") != 0) { //减去赠送
                        if (string.IsNullOrEmpty(vipuser)) {
                            db.Rollback();
                            cde.MessageInfo = "[vip_sign]校验是否传VIP参数未传，系统不获取VIP信息，但订单收款方式[储值抵扣]需要校验VIP的对应储值余额,请检查参数有效性!";
                            return cde;
                        }
                        if (!dao.check_waysums(db, id, vipuser, item.GetDecimal("sums"))) {
                            db.Rollback();
                            cde.MessageInfo = "使用赠送不能大于赠送余额";
                            return cde;
                        }
                    }
                    if (item.GetDecimal("sums") != 0) {
                        var en_payway = new {
                            id = self.NewId,
                            order_id = id,
                            skfs_id = item.GetString("skfs"),
                            sums = item.GetValue("sums"),
                            comment = item.GetValue("comment"),
                            cr_name = self.UserName,
                            cr_date = self.GetDate,
                        };
                        // skfs_id is filled with the payment method's name, the same value
                        // ExistsSkfs matched by name earlier.
                        int resint = dao.insertSkfs(db, en_payway);
                        if (resint <= 0) {
                            db.Rollback();
                            cde.MessageInfo = "收款方式：" + item.GetValue("skfs") + "金额明细记录失败!";
                            return cde;
                        }
                        // The deduction is written to the order only after its payment row is
                        // stored. 储值支付 updates sums and 储值抵扣 updates zt_sums, through the same
                        // editSums call with a different field.
                        if (item.GetString("skfs") == "储值支付") {//减去储值
                            dao.editSums(db, new { sums = item.GetValue("sums") }, id);
                        }
                        if (item.GetString("skfs") == "储值抵扣") {//减去赠送
                            dao.editSums(db, new { zt_sums = item.GetValue("sums") }, id);
                        }
                    }
                }
                #endregion
                #region 审核销售单 [调用转调拨]
                // Confirms and locks the order (sure = 1, lock_state = 1) with the current user
                // and time. This happens before any conversion, so the converters read an order
                // already marked as confirmed.
                self.TableUpdate(db, "u_order", new {
                    sure = 1,
                    sure_date = self.GetDate,
                    sure_id = self.UserId,
                    sure_name = self.UserName,
                    lock_state = 1,
                    lock_date = self.GetDate,
                    lock_emp = self.UserId,
                    lock_name = self.UserName
                }, new { id = id });
                #endregion

                // movebill ends up holding the converter's MessageInfo: the new bill's code on
                // success, or the error text on failure.
                int role = 0;//0：未生成调拨，1：生成调拨，2：生成跨区调拨
                string movebill = "";
                CloudDataEntity en_order = new CloudDataEntity();
                // A transfer is considered only when the selling and shipping store ids differ.
                // When they are equal, role stays 0 and no transfer bill is made.
                if (!depot.Trim().Equals(setdepot)) {
                    // By default a transfer plan is made first and the transfer is built from it.
                    // The system parameter P1001022 set to "仅调拨单" switches to the helpers that
                    // create only the transfer bill.
                    int withMoveplan = 1;
                    if (!string.IsNullOrEmpty(self.SystemParams.GetString("P1001022")) && self.SystemParams.GetString("P1001022") == "仅调拨单") {
                        withMoveplan = 0;
                    }
                    // Stores under different merchants get the cross-merchant bill (role 2);
                    // stores under the same merchant get the ordinary transfer (role 1). With
                    // withMoveplan the four cases map to OrderToMovePlanAndMSell, OrderToMSell,
                    // OrderToMovePlanAndMove and OrderToMove.
                    if (!en_dpt.GetString("merchant_id").Equals(en_setdpt.GetString("merchant_id"))) {
                        role = 2;//生成跨区调拨
                        if (withMoveplan == 1) {
                            en_order = this.OrderToMovePlanAndMSell(db, id, en_dpt, en_setdpt);
                        } else {
                            en_order = this.OrderToMSell(db, id, en_dpt, en_setdpt);
                        }
                    } else {
                        role = 1;//生成调拨
                        if (withMoveplan == 1) {
                            en_order = this.OrderToMovePlanAndMove(db, id, en_dpt, en_setdpt);
                        } else {
                            en_order = this.OrderToMove(db, id, en_dpt, en_setdpt);
                        }
                    }
                    movebill = en_order.MessageInfo;
                    // The converters catch their own exceptions and return Success = false. The
                    // order and everything written with it are then rolled back, and the
                    // converter's error text is appended to the message.
                    if (!en_order.Success) {
                        db.Rollback();
                        if (withMoveplan == 1) {
                            // The prefix follows role: 1 gives "调拨" and 2 gives "跨区调拨". The rest
                            // of the text depends on whether a plan was also requested.
                            cde = new VelretecCloudDataEntity(false, (role == 1 ? "调拨" : "跨区调拨") + "通知单和调拨单生成失败," + movebill); return cde;
                        } else {
                            cde = new VelretecCloudDataEntity(false, (role == 1 ? "调拨" : "跨区调拨") + "单生成失败," + movebill); return cde;
                        }
                    }
                    // A non-empty NoRetailCheck stops after the transfer: it commits the order and
                    // the transfer and returns the transfer code as JSON in Data, without making a
                    // retail bill.
                    if (!string.IsNullOrEmpty(self.GetDbObject.GetString("NoRetailCheck"))) {
                        db.Commit();
                        if (withMoveplan == 1) {
                            cde = new VelretecCloudDataEntity(true, (role == 1 ? "调拨" : "跨区调拨") + "通知单和调拨单生成成功!");
                        } else {
                            cde = new VelretecCloudDataEntity(true, (role == 1 ? "调拨" : "跨区调拨") + "单生成成功!");
                        }
                        cde.Data = JsonHelper.ModelToJson(movebill);
                        return cde;
                    }
                }
                // NoRetailCheck asks for a transfer only, but equal stores produced none. The
                // whole order is rolled back and the caller is asked to confirm the request.
                if (role == 0 && !string.IsNullOrEmpty(self.GetDbObject.GetString("NoRetailCheck"))) {
                    db.Rollback();
                    cde = new VelretecCloudDataEntity(false, "请确认此单是否只生成调拨或跨区调拨单!");
                    return cde;
                }
                // Reached for role 0, or for role 1 and 2 when NoRetailCheck is empty. The retail
                // bill is then built from the stored order inside the same transaction as the
                // transfer.
                CloudDataEntity en_retail = this.OrderToRetail(db, id);
                // en_retail.Data carries the new retail bill's id, which JFHandle hands to the
                // member account logic using the same db handle.
                JFHandle(db, en_retail.Data);
                if (en_retail.Success) {
                    // On success the third value is 1, where the default result carried 0. With
                    // role 1 the message becomes "销售单生成成功,销售单:<retail code>,调拨单:<transfer code>".
                    cde = new VelretecCloudDataEntity(true, "销售单生成成功!", 1);
                    if (role == 1) {
                        cde.MessageInfo = "销售单生成成功,销售单:" + en_retail.MessageInfo + ",调拨单:" + movebill;
                    } else if (role == 2) {
                        cde.MessageInfo = "销售单生成成功,销售单:" + en_retail.MessageInfo + ",跨区调拨单:" + movebill;
                    }
                    // Data carries the retail code serialized as JSON. Commit runs after the
                    // result is built and before the return, which makes the order, any transfer
                    // and the retail bill permanent together.
                    cde.Data = JsonHelper.ModelToJson(en_retail.MessageInfo);
                    db.Commit();
                    return cde;
                } else {
                    cde = new VelretecCloudDataEntity(false, "销售单生成失败!");
                    return cde;
                }
            }
        }
        /// <summary>
        /// Copies the stored order into a retail bill. It writes the header, then one style row per
        /// order line (sorted by style_id), detail rows tied to those style rows, payments and
        /// employee shares. It then recomputes the totals, marks the bill confirmed and posted, and
        /// runs ChkSureRetail. It returns Success with the retail id in Data and its code in
        /// MessageInfo. The caller must already have written the order and its child rows on db.
        /// </summary>
        private CloudDataEntity OrderToRetail(DbBase db, string id) {
            CloudDataEntity cde = new CloudDataEntity();
            DARetail dao = new DARetail();
            DASystemFormBill dao_Code = new DASystemFormBill();
            // The retail id is made first because GetID receives it along with the form type when
            // producing the bill's code.
            string retailid = self.NewId;
            // Reads the order back from the database, not from AddRetail's local objects, so the
            // totals copied below are those stored on the order after the earlier refresh steps.
            DbObject en_order = dao.GetOrder(db, id);
            // Most header fields pass through unchanged with GetValue; only zt_sums is converted
            // with GetDecimal. The five main totals copied here are overwritten by the summary
            // step near the end.
            var en_Retail = new {
                id = retailid,
                states = 0,
                order_id = id,
                code = dao_Code.GetID(db, EnumFormType.pf, self.UserId, retailid),
                bill = en_order.GetValue("bill"),
                sell_type = en_order.GetValue("selltype"),
                use_type = 0,
                depot_id = en_order.GetString("depot_id"),
                vipuser_id = en_order.GetString("vipuser_id"),
                viptype_id = en_order.GetValue("viptype_id"),
                set_date = en_order.GetDateTime("set_date"),
                znums = en_order.GetValue("znums"),
                spsums = en_order.GetValue("spsums"),
                xpsums = en_order.GetValue("xpsums"),
                jcsums = en_order.GetValue("jcsums"),
                jpsums = en_order.GetValue("jpsums"),
                ssums = en_order.GetValue("ssums"),
                cxsums = en_order.GetValue("cxsums"),
                xjprice = en_order.GetValue("xjprice"),
                zlsums = en_order.GetValue("zlsums"),
                xssums = en_order.GetValue("xssums"),
                zt_sums = en_order.GetDecimal("zt_sums"),
                fcalcsums = en_order.GetValue("fcalcsums"),
                yhsums = en_order.GetValue("yhsums"),
                vip_balance = en_order.GetValue("vip_balance"),
                vip_waysums = en_order.GetValue("vip_waysums"),
                system_date = self.GetDate,
                retail_class = en_order.GetValue("retail_class"),
                retail_weather = en_order.GetValue("retail_weather"),
                retail_temperature = en_order.GetValue("retail_temperature"),
                retail_receipt = en_order.GetValue("retail_receipt"),
                retail_card = en_order.GetValue("retail_card"),
                comment = en_order.GetValue("comment"),
                print_num = 0,
                upload_statu = 0,
                create_date = self.GetDate,
                create_name = self.UserName,
                create_id = self.UserId,
                use_balance = en_order.GetValue("use_balance"),
                use_waysums = en_order.GetValue("use_waysums"),
                use_centum = en_order.GetValue("use_centum")
            };
            // The header is inserted before any child row because every style, detail, payment and
            // employee row below refers to it through sale_id.
            dao.AddRetail(db, en_Retail);
            #region 商品子表
            DbArray en_order_child = dao.GetOrderSub(db, id);
            // Each order line yields its own style row, even when several lines share a style_id.
            // ToList matters here: it fixes the NewId values, so the id later used as retail_id in
            // the join is the same id written by AddRetailStyle.
            var retails = en_order_child.OrderBy(t1 => t1.GetString("style_id")).Select(t1 => new {
                id = self.NewId,
                states = t1.GetInt32("states"),
                boxid = t1.GetValue("boxid"),
                sub_id = t1.GetValue("id"),
                style_id = t1.GetString("style_id"),
                sale_id = en_Retail.id,
                nums = t1.GetInt32("nums"),
                j_cost = t1.GetValue("j_cost"),
                j_price = t1.GetValue("j_price"),
                x_price = t1.GetValue("x_price"),
                s_price = t1.GetValue("s_price"),
                discount = t1.GetValue("discount"),
                comment = t1.GetValue("comment"),
            }).ToList();
            // This join pairs each style row with the order detail row it was made from, by the
            // line's id, so each order detail row gives one retail detail row. retail_id ties each
            // detail row to the style row it came from.
            var retails_sub = (from j in retails
                               join i in en_order_child on j.sub_id equals i.GetValue("id")
                               select new {
                                   // retails_sub is not materialized, so this NewId runs while the
                                   // loop below enumerates it. Enumerating it a second time would
                                   // give every row a new id.
                                   id = self.NewId,
                                   code = j.states,
                                   style_code = j.style_id,
                                   sale_id = en_Retail.id,
                                   retail_id = j.id,
                                   clothing_id = i.GetValue("clothing_id"),
                                   nums = i.GetInt32("nums"),
                                   j_cost = i.GetDecimal("j_cost"),
                                   j_price = i.GetDecimal("j_price"),
                                   x_price = i.GetDecimal("x_price"),
                                   discount = i.GetDecimal("discount"),
                                   s_price = i.GetDecimal("s_price"),
                                   fcalcprice = i.GetDecimal("fcalcprice"),
                                   fssums = i.GetDecimal("fssums"),
                                   fcalcsums = i.GetDecimal("fcalcsums"),
                                   back = i.GetValue("back"),
                                   vipcentum = i.GetValue("vipcentum"),
                                   vipdiscount = i.GetValue("vipdiscount"),
                                   vips_price = i.GetValue("vips_price"),
                                   cr_name = i.GetValue("cr_name"),
                                   cr_date = i.GetValue("cr_date"),
                                   comment = i.GetValue("comment"),
                                   emp_id = i.GetValue("emp_id"),
                                   t_dis = i.GetValue("t_dis"),
                                   t_price = i.GetValue("t_price"),
                                   t_sums = i.GetValue("t_sums"),
                               });
            // Only part of the joined fields is written for each detail row: code, style_code and
            // vipdiscount are not passed to AddRetailSub.
            foreach (var item in retails_sub) {
                dao.AddRetailSub(db, new {
                    id = item.id,
                    sale_id = item.sale_id,
                    retail_id = item.retail_id,
                    clothing_id = item.clothing_id,
                    nums = item.nums,
                    j_cost = item.j_cost,
                    j_price = item.j_price,
                    x_price = item.x_price,
                    discount = item.discount,
                    s_price = item.s_price,
                    fcalcprice = item.fcalcprice,
                    fssums = item.fssums,
                    fcalcsums = item.fcalcsums,
                    back = item.back,
                    vipcentum = item.vipcentum,
                    vips_price = item.vips_price,
                    cr_date = item.cr_date,
                    cr_name = item.cr_name,
                    comment = item.comment,
                    emp_id = item.emp_id,
                    t_dis = item.t_dis,
                    t_price = item.t_price,
                    t_sums = item.t_sums,
                });
            }
            // seq numbers the style rows in style_id order: seq 1 gives "L00001" and seq 12 gives
            // "L00012". PadLeft only adds zeros, so seq 100000 gives "L100000".
            int seq = 1;
            foreach (var item in retails) {
                dao.AddRetailStyle(db, new {
                    id = item.id,
                    states = item.states,
                    stylecode = "L" + seq.ToString().PadLeft(5, '0'),
                    styleid = item.style_id,
                    sale_id = item.sale_id,
                    nums = item.nums,
                    j_cost = item.j_cost,
                    j_price = item.j_price,
                    x_price = item.x_price,
                    s_price = item.s_price,
                    discount = item.discount,
                    comment = item.comment
                });
                seq++;
            }
            #endregion
            #region 收款方式
            // Payment rows are copied from the order's stored payments. Zero-amount lines were
            // never stored by AddRetail, so none reach the retail bill.
            DbArray en_order_payment = dao.GetRetailSkfs(db, id);
            foreach (DbObject paymentitem in en_order_payment) {
                var pt = new {
                    id = self.NewId,
                    sale_id = en_Retail.id,
                    skfs_id = paymentitem.GetValue("skfs_id"),
                    sums = paymentitem.GetValue("sums"),
                    bycard = paymentitem.GetValue("bycard"),
                    card_sums = paymentitem.GetValue("card_sums"),
                    comment = paymentitem.GetValue("comment"),
                    cr_name = self.UserName,
                    cr_date = self.GetDate,
                    byfcalc = paymentitem.GetValue("byfcalc")
                };
                dao.AddRetailSkfs(db, pt);
            }
            #endregion
            #region 营业员明细金额
            // Employee shares are copied row for row from the order, with a fresh id and the
            // current user and time.
            DbArray en_order_profit = dao.GetRetailEmp(db, id);
            foreach (DbObject profititem in en_order_profit) {
                var pro = new {
                    id = self.NewId,
                    sale_id = en_Retail.id,
                    emp_id = profititem.GetValue("emp_id"),
                    sums = profititem.GetValue("sums"),
                    comment = profititem.GetValue("comment"),
                    cr_name = self.UserName,
                    cr_date = self.GetDate
                };
                dao.AddRetailEmp(db, pro);
            }
            #endregion
            // Recomputes znums, spsums, jcsums, xpsums, jpsums and zt_sums from the retail bill's
            // own rows and writes them over the values copied from the order header.
            DbObject en_summary = dao.GetRetailSummany(db, en_Retail.id);
            var sum = new { znums = en_summary.GetValue("znums"), spsums = en_summary.GetValue("spsums"), jcsums = en_summary.GetValue("jcsums"), xpsums = en_summary.GetValue("xpsums"), jpsums = en_summary.GetValue("jpsums"), zt_sums = en_summary.GetValue("zt_sums") };
            dao.UpdateRetailSummany(db, sum, en_Retail.id);
            // The order's set_date, not the current time, is passed to the confirmation check
            // below.
            DateTime en_orderdate = en_order.GetDateTime("set_date");
            // Marks the retail bill confirmed and posted at once: lock_state 2, sure 1, post_statu
            // 1, with the current user and time.
            dao.edit_status(db, new {
                lock_state = 2,
                sure = 1,
                sure_id = self.UserId,
                sure_name = self.UserName,
                sure_date = self.GetDate,
                post_statu = 1,
                post_user = self.UserId,
                post_name = self.UserName,
                post_date = self.GetDate,
                post_date_act = self.GetDate,
                close_man = self.UserName
            }, new { id = en_Retail.id });
            // Runs the retail posting check with this request's Params on the same db, after the
            // status update, so it sees the bill already marked as posted.
            BLFormSureDomain blsure = new BLFormSureDomain(self.Params, db);
            blsure.ChkSureRetail(EnumFormSureType.RETAIL_POST, en_Retail.id, en_orderdate, "");
            CloudDataEntity de = new CloudDataEntity();
            de.Success = true;
            de.Data = en_Retail.id;
            de.MessageInfo = en_Retail.code;
            return de;
        }
        #endregion
        /// <summary>
        /// Builds a new BLVipAccountDomain from the request Params on each call and passes the
        /// retail bill id with the shared db, so its writes join the open transaction.
        /// </summary>
        void JFHandle(DbBase db, string id) {
            new BLVipAccountDomain(self.Params).RetailSure(db, id);
        }
        #region 订单转调拨单
        /// <summary>
        /// Makes a single ordinary transfer from the stored order. The u_move header takes its
        /// source from the shipping store's merchant and its target from the selling store's
        /// merchant. Style and detail rows are built as in OrderToRetail, then the totals are
        /// recomputed, prices refreshed, and ChkSure, Sure and GetSure run in that order. Any
        /// exception becomes Success = false with the message prefixed, and the caller rolls back.
        /// </summary>
        private CloudDataEntity OrderToMove(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt) {
            CloudDataEntity cde = new CloudDataEntity();
            DARetail dao = new DARetail();
            DASystemFormBill dao_Code = new DASystemFormBill();
            try {
                DbObject en_order = dao.GetOrder(db, id);
                #region u_movebill主表
                string moveid = self.NewId;
                // The transfer code comes from GetID with the dd form type and the new transfer
                // id.
                string movebill = dao_Code.GetID(db, EnumFormType.dd, self.UserId, moveid);
                // remark names the order's bill. It is passed to the three audit calls, while the
                // header's comment keeps the order's own comment.
                string remark = "线上订单[" + en_order.GetValue("bill") + "]自动生成调拨单";
                var data = new {
                    id = moveid,
                    states = 0,
                    order_id = id,
                    code = movebill,
                    bill = en_order.GetValue("bill"),
                    selltype = en_order.GetValue("selltype"),
                    salestype = en_order.GetValue("salestype"),
                    movetype = en_order.GetValue("selltype"),
                    type = enum_u_move_d_type.normal,
                    source_cid = en_setdpt.GetString("merchant_id"),
                    setdepot_id = en_order.GetString("setdepot_id"),
                    depot_id = en_order.GetString("depot_id"),
                    target_cid = en_dpt.GetString("merchant_id"),
                    date_biz = en_order.GetValue("set_date"),
                    run_date = en_order.GetValue("set_date"),
                    znums = en_order.GetValue("znums"),
                    spsums = en_order.GetValue("spsums"),
                    xpsums = en_order.GetValue("xpsums"),
                    jcsums = en_order.GetValue("jcsums"),
                    jpsums = en_order.GetValue("jpsums"),
                    system_date = self.GetDate,
                    comment = en_order.GetString("comment"),
                    print_num = 0,
                    upload_statu = 0,
                    rsend_statu = 0,
                    rrecv_statu = 0,
                    source_statu = 0,
                    create_date = self.GetDate,
                    create_id = self.UserId,
                    create_name = self.UserName,
                };
                self.TableInsert(db, "u_move", data);
                #endregion
                #region 商品子表
                DbArray en_order_child = dao.GetOrderSub(db, id);
                // As in OrderToRetail, ToList fixes each style row id so that the join below and
                // the u_movestyle insert use the same value.
                var moves = en_order_child.OrderBy(t1 => t1.GetString("style_id")).Select(t1 => new {
                    id = self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    sub_id = t1.GetValue("id"),
                    style_id = t1.GetString("style_id"),
                    move_id = data.id,
                    nums = t1.GetInt32("nums"),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment"),
                }).ToList();
                var moves_sub = (from j in moves
                                 join i in en_order_child on j.sub_id equals i.GetValue("id")
                                 select new {
                                     // style_id on each detail row is the new style row's id
                                     // (j.id), not the product style. That is how a u_movesub row
                                     // points to its u_movestyle row.
                                     id = self.NewId,
                                     code = j.states,
                                     style_code = j.style_id,
                                     move_id = data.id,
                                     style_id = j.id,
                                     clothing_id = i.GetValue("clothing_id"),
                                     nums = i.GetInt32("nums"),
                                     j_cost = i.GetDecimal("j_cost"),
                                     j_price = i.GetDecimal("j_price"),
                                     x_price = i.GetDecimal("x_price"),
                                     discount = i.GetDecimal("discount"),
                                     s_price = i.GetDecimal("s_price"),
                                     fcalcprice = i.GetDecimal("fcalcprice"),
                                     fssums = i.GetDecimal("fssums"),
                                     fcalcsums = i.GetDecimal("fcalcsums"),
                                     back = i.GetValue("back"),
                                     vipcentum = i.GetValue("vipcentum"),
                                     vipdiscount = i.GetValue("vipdiscount"),
                                     vips_price = i.GetValue("vips_price"),
                                     cr_name = i.GetValue("cr_name"),
                                     cr_date = i.GetValue("cr_date"),
                                     comment = i.GetValue("comment"),
                                     emp_id = i.GetValue("emp_id"),
                                     t_dis = i.GetValue("t_dis"),
                                     t_price = i.GetValue("t_price"),
                                     t_sums = i.GetValue("t_sums"),
                                 });
                foreach (var item in moves_sub) {
                    self.TableInsert(db, "u_movesub", new {
                        id = item.id,
                        move_id = item.move_id,
                        style_id = item.style_id,
                        clothing_id = item.clothing_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        discount = item.discount,
                        s_price = item.s_price
                    });
                }
                // Style codes restart at L00001 for each bill, in the same style_id order used to
                // build the rows.
                int seq = 1;
                foreach (var item in moves) {
                    self.TableInsert(db, "u_movestyle", new {
                        id = item.id,
                        stylecode = "L" + seq.ToString().PadLeft(5, '0'),
                        styleid = item.style_id,
                        move_id = item.move_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        s_price = item.s_price,
                        discount = item.discount,
                        comment = item.comment
                    });
                    seq++;
                }
                #endregion

                //商品主表统计
                DbObject en_summany = dao.GetMoveSummany(db, data.id);
                // The transfer's totals are recomputed from its own rows, replacing the values
                // copied from the order.
                var sum = new { znums = en_summany.GetValue("znums"), spsums = en_summany.GetValue("spsums"), jcsums = en_summany.GetValue("jcsums"), xpsums = en_summany.GetValue("xpsums"), jpsums = en_summany.GetValue("jpsums") };
                dao.UpdateMoveSummany(db, sum, data.id);
                // Each bill kind passes its own fixed number to the price refresh: 1022003 for
                // ordinary transfers, 1022001 and 1022002 for the two plan kinds, and 1022005 for
                // cross-merchant bills.
                new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, data.id, 1022003);
                #region 调拨单审核
                // The three audit steps run in the order ChkSure, Sure, GetSure, each with
                // DateTime.Now and the same remark. An exception in any of them is caught below
                // and ends this method with a failed result.
                DSMove dsAudit = new DSMove(self.Params);
                dsAudit.ChkSure(db, data.id, DateTime.Now, remark);
                dsAudit.Sure(db, data.id, DateTime.Now, remark);
                //已审核
                dsAudit.GetSure(db, data.id, DateTime.Now, remark);
                #endregion
                // On success Data holds the transfer id and MessageInfo its code, which AddRetail
                // puts into its own message.
                cde.Success = true;
                cde.Data = data.id;
                cde.MessageInfo = data.code;
            } catch (Exception ex) {
                // The exception text is appended to a fixed prefix. AddRetail appends this text
                // again to its own failure message.
                cde.Success = false;
                cde.MessageInfo = "调拨单生成失败:" + ex.Message;
                return cde;
            }
            return cde;
        }
        #endregion
        #region 订单转调拨通知单和调拨单
        /// <summary>
        /// Works in two stages. First it makes a transfer plan (type daycg, code from form type jo)
        /// from the stored order and confirms it with ChkSure and Sure. Then it reads the plan back
        /// and builds a u_move transfer from the plan's stored rows, remapping each detail row to
        /// its new style row. It returns the transfer's id and code, not the plan's.
        /// </summary>
        private CloudDataEntity OrderToMovePlanAndMove(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt) {
            CloudDataEntity cde = new CloudDataEntity();
            DARetail dao = new DARetail();
            DASystemFormBill dao_Code = new DASystemFormBill();
            CloudDataEntity de = new CloudDataEntity();
            try {
                DbObject en_order = dao.GetOrder(db, id);
                #region 调拨通知单
                string moveplanid = self.NewId;
                string moveplan_bill = dao_Code.GetID(db, EnumFormType.jo, self.UserId, moveplanid);
                // The same remark text goes to both plan audit calls.
                string remark = "线上订单[" + en_order.GetValue("bill") + "]自动生成调拨通知单和调拨单";
                // The plan header sets close_date, close_id and close_man from the current user
                // and time, where the transfer headers set the create_ fields.
                var moveplan_data = new {
                    id = moveplanid,
                    states = 0,
                    order_id = id,
                    code = moveplan_bill,
                    bill = en_order.GetValue("bill"),
                    selltype = en_order.GetValue("selltype"),
                    salestype = en_order.GetValue("salestype"),
                    movetype = en_order.GetValue("selltype"),
                    type = enum_u_moveplan_d_type.daycg,
                    source_cid = en_setdpt.GetString("merchant_id"),
                    setdepot_id = en_order.GetString("setdepot_id"),
                    depot_id = en_order.GetString("depot_id"),
                    target_cid = en_dpt.GetString("merchant_id"),
                    date_biz = en_order.GetValue("set_date"),
                    run_date = en_order.GetValue("set_date"),
                    znums = en_order.GetValue("znums"),
                    spsums = en_order.GetValue("spsums"),
                    xpsums = en_order.GetValue("xpsums"),
                    jcsums = en_order.GetValue("jcsums"),
                    jpsums = en_order.GetValue("jpsums"),
                    system_date = self.GetDate,
                    comment = en_order.GetValue("comment"),
                    print_num = 0,
                    upload_statu = 0,
                    close_date = self.GetDate,
                    close_id = self.UserId,
                    close_man = self.UserName,
                };
                self.TableInsert(db, "u_moveplan", moveplan_data);
                #region 商品子表
                DbArray en_moveplan_child = dao.GetOrderSub(db, id);
                // As in the other converters, ToList keeps each plan style row id fixed so the
                // plan detail rows can refer to it.
                var moves = en_moveplan_child.OrderBy(t1 => t1.GetString("style_id")).Select(t1 => new {
                    id = self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    sub_id = t1.GetValue("id"),
                    style_id = t1.GetString("style_id"),
                    moveplan_id = moveplan_data.id,
                    nums = t1.GetInt32("nums"),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment")
                }).ToList();
                var moves_sub = (from j in moves
                                 join i in en_moveplan_child on j.sub_id equals i.GetValue("id")
                                 select new {
                                     id = self.NewId,
                                     code = j.states,
                                     style_code = j.style_id,
                                     moveplan_id = moveplan_data.id,
                                     style_id = j.id,
                                     clothing_id = i.GetValue("clothing_id"),
                                     nums = i.GetInt32("nums"),
                                     j_cost = i.GetDecimal("j_cost"),
                                     j_price = i.GetDecimal("j_price"),
                                     x_price = i.GetDecimal("x_price"),
                                     discount = i.GetDecimal("discount"),
                                     s_price = i.GetDecimal("s_price"),
                                     fcalcprice = i.GetDecimal("fcalcprice"),
                                     fssums = i.GetDecimal("fssums"),
                                     fcalcsums = i.GetDecimal("fcalcsums"),
                                     back = i.GetValue("back"),
                                     vipcentum = i.GetValue("vipcentum"),
                                     vipdiscount = i.GetValue("vipdiscount"),
                                     vips_price = i.GetValue("vips_price"),
                                     cr_name = i.GetValue("cr_name"),
                                     cr_date = i.GetValue("cr_date"),
                                     comment = i.GetValue("comment"),
                                     emp_id = i.GetValue("emp_id"),
                                     t_dis = i.GetValue("t_dis"),
                                     t_price = i.GetValue("t_price"),
                                     t_sums = i.GetValue("t_sums"),
                                 });
                // Plan detail rows store the plan style row id in style_id, which the second stage
                // uses to find the matching transfer style row.
                foreach (var item in moves_sub) {
                    self.TableInsert(db, "u_moveplansub", new {
                        id = item.id,
                        moveplan_id = item.moveplan_id,
                        style_id = item.style_id,
                        clothing_id = item.clothing_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        discount = item.discount,
                        s_price = item.s_price
                    });
                }
                // Plan style rows are numbered L00001 upward in style_id order, matching the order
                // of the rows built above.
                int seq = 1;
                foreach (var item in moves) {
                    self.TableInsert(db, "u_moveplanstyle", new {
                        id = item.id,
                        stylecode = "L" + seq.ToString().PadLeft(5, '0'),
                        styleid = item.style_id,
                        moveplan_id = item.moveplan_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        s_price = item.s_price,
                        discount = item.discount,
                        comment = item.comment
                    });
                    seq++;
                }
                #endregion

                //商品主表统计
                DbObject en_summany = dao.GetMovePlanSummany(db, moveplan_data.id);
                var sum = new { znums = en_summany.GetValue("znums"), spsums = en_summany.GetValue("spsums"), jcsums = en_summany.GetValue("jcsums"), xpsums = en_summany.GetValue("xpsums"), jpsums = en_summany.GetValue("jpsums") };
                // The plan's totals are recomputed from its own rows before the plan is confirmed.
                dao.UpdateMovePlanSummany(db, sum, moveplan_data.id);
                new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, moveplan_data.id, 1022001);
                #region 审核调拨通知单
                // Only ChkSure and Sure run on the plan, both before the transfer is built, so the
                // plan is read back below in its confirmed state.
                DSMovePlan dsCheckMove = new DSMovePlan(self.Params);
                dsCheckMove.ChkSure(db, moveplan_data.id, DateTime.Now, remark);
                dsCheckMove.Sure(db, moveplan_data.id, DateTime.Now, remark);
                #endregion
                #endregion

                #region 调拨单
                // The transfer is built from the plan as stored. Fields such as setmerchant_id and
                // merchant_id come from the record GetMovePlan returns, not from the object
                // inserted above.
                DbObject en_moveplan = dao.GetMovePlan(db, moveplanid);
                string moveid = self.NewId;
                string movebill = dao_Code.GetID(db, EnumFormType.dd, self.UserId, moveid);
                // order_id links the transfer to the plan's id and remark stores the plan's code,
                // so the transfer points at the plan rather than at the original order.
                var move_data = new {
                    id = moveid,
                    states = 0,
                    code = movebill,
                    order_id = en_moveplan.GetValue("id"),
                    remark = en_moveplan.GetValue("code"),
                    bill = en_moveplan.GetValue("bill"),
                    selltype = en_moveplan.GetValue("selltype"),
                    salestype = en_moveplan.GetValue("salestype"),
                    movetype = en_moveplan.GetValue("selltype"),
                    type = enum_u_move_d_type.normal,
                    source_cid = en_moveplan.GetString("setmerchant_id"),
                    setdepot_id = en_moveplan.GetString("setdepot_id"),
                    depot_id = en_moveplan.GetString("depot_id"),
                    target_cid = en_moveplan.GetString("merchant_id"),
                    date_biz = en_moveplan.GetValue("set_date"),
                    run_date = en_moveplan.GetValue("set_date"),
                    znums = en_moveplan.GetValue("znums"),
                    spsums = en_moveplan.GetValue("spsums"),
                    xpsums = en_moveplan.GetValue("xpsums"),
                    jcsums = en_moveplan.GetValue("jcsums"),
                    jpsums = en_moveplan.GetValue("jpsums"),
                    system_date = self.GetDate,
                    comment = en_moveplan.GetString("comment"),
                    print_num = 0,
                    upload_statu = 0,
                    rsend_statu = 0,
                    rrecv_statu = 0,
                    source_statu = 0,
                    create_date = self.GetDate,
                    create_id = self.UserId,
                    create_name = self.UserName,
                };
                self.TableInsert(db, "u_move", move_data);
                DbArray dt_item = dao.GetMovePlanStyle(db, moveplanid);
                // en_styleid maps each plan style row's style_id to the id of the new transfer
                // style row. The detail loop relies on GetMovePlanStyle and GetMovePlanSub
                // returning matching style_id values.
                DbObject en_styleid = new DbObject();
                // Numbering follows the order in which GetMovePlanStyle returns the rows: the
                // first row gets L00001.
                int stylecode = 1;
                foreach (DbObject item in dt_item) {
                    string styleid = self.NewId;
                    en_styleid.Set(item.GetString("style_id"), styleid);
                    var mvsty = new {
                        id = styleid,
                        move_id = move_data.id,
                        stylecode = "L" + stylecode.ToString().PadLeft(5, '0'),
                        styleid = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price")
                    };
                    dao.AddMoveStyle(db, mvsty);
                    stylecode++;
                }
                DbArray dt_sub = dao.GetMovePlanSub(db, moveplanid);
                // Each plan detail row becomes one transfer detail row. Its style_id is looked up
                // in en_styleid, so all style rows must be inserted first.
                foreach (DbObject item in dt_sub) {
                    string subid = self.NewId;
                    var mvsub = new {
                        id = subid,
                        move_id = move_data.id,
                        style_id = en_styleid.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetInt32("nums"),
                        j_cost = item.GetDecimal("j_cost"),
                        j_price = item.GetDecimal("j_price"),
                        x_price = item.GetDecimal("x_price"),
                        discount = item.GetDecimal("discount"),
                        s_price = item.GetDecimal("s_price"),
                        comment = item.GetValue("comment")
                    };
                    dao.AddMoveSub(db, mvsub);
                }
                #endregion
                //商品主表统计
                DbObject summany = dao.GetMoveSummany(db, move_data.id);
                // The transfer's totals are recomputed from the rows just written, after which
                // prices are refreshed with the ordinary transfer's number.
                var summd = new { znums = summany.GetValue("znums"), spsums = summany.GetValue("spsums"), jcsums = summany.GetValue("jcsums"), xpsums = summany.GetValue("xpsums"), jpsums = summany.GetValue("jpsums") };
                dao.UpdateMoveSummany(db, summd, move_data.id);
                new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, move_data.id, 1022003);
                // de is the result returned. Data and MessageInfo carry the transfer's id and
                // code, and AddRetail reports that code.
                de.Success = true;
                de.Data = move_data.id;
                de.MessageInfo = move_data.code;
            } catch (Exception ex) {
                // A failure anywhere in either stage ends here, and the caller rolls back the plan
                // rows along with the order.
                de.Success = false;
                de.MessageInfo = "调拨通知单和调拨单生成失败:" + ex.Message;
                return de;
            }
            return de;
        }
        #endregion
        #region 订单转跨区调拨单
        /// <summary>
        /// Makes a single cross-merchant bill (u_msell, code from form type kq) directly from the
        /// stored order, with the same row building as OrderToMove. It recomputes the totals,
        /// refreshes prices and runs DSMsell's ChkSure, Sure and GetSure. The header's comment is
        /// the generated remark, not the order's comment.
        /// </summary>
        private CloudDataEntity OrderToMSell(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt) {
            CloudDataEntity cde = new CloudDataEntity();
            DARetail dao = new DARetail();
            DASystemFormBill dao_Code = new DASystemFormBill();
            // The id and code are made before the try block, so an exception from GetID is not
            // turned into a failed result. It propagates out of AddRetail, and the connection is
            // disposed without an explicit Rollback.
            string msellid = self.NewId;
            string msellbill = dao_Code.GetID(db, EnumFormType.kq, self.UserId, msellid);

            try {
                DbObject en_order = dao.GetOrder(db, id);
                string remark = "线上订单[" + en_order.GetValue("bill") + "]自动生成跨区调拨单";
                var data = new {
                    id = msellid,
                    states = 0,
                    order_id = id,
                    code = msellbill,
                    bill = en_order.GetValue("bill"),
                    selltype = en_order.GetValue("selltype"),
                    salestype = en_order.GetValue("salestype"),
                    movetype = en_order.GetValue("selltype"),
                    type = enum_u_msell_d_type.normal,
                    source_cid = en_setdpt.GetString("merchant_id"),
                    setdepot_id = en_order.GetString("setdepot_id"),
                    depot_id = en_order.GetString("depot_id"),
                    target_cid = en_dpt.GetString("merchant_id"),
                    date_biz = en_order.GetValue("set_date"),
                    run_date = en_order.GetValue("set_date"),
                    znums = en_order.GetValue("znums"),
                    spsums = en_order.GetValue("spsums"),
                    xpsums = en_order.GetValue("xpsums"),
                    jcsums = en_order.GetValue("jcsums"),
                    jpsums = en_order.GetValue("jpsums"),
                    system_date = self.GetDate,
                    comment = remark,
                    print_num = 0,
                    upload_statu = 0,
                    rsend_statu = 0,
                    rrecv_statu = 0,
                    source_statu = 0,
                    create_date = self.GetDate,
                    create_id = self.UserId,
                    create_name = self.UserName,
                };
                self.TableInsert(db, "u_msell", data);
                #region 商品子表
                DbArray en_msell_child = dao.GetOrderSub(db, id);
                // ToList keeps each style row id stable between the join below and the
                // u_msellstyle insert.
                var moves = en_msell_child.OrderBy(t1 => t1.GetString("style_id")).Select(t1 => new {
                    id = self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    sub_id = t1.GetValue("id"),
                    style_id = t1.GetString("style_id"),
                    msell_id = data.id,
                    nums = t1.GetInt32("nums"),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment")
                }).ToList();
                // Each joined detail row refers to its style row through style_id = j.id. Only the
                // identifying fields, quantity and prices are written to u_msellsub.
                var moves_sub = (from j in moves
                                 join i in en_msell_child on j.sub_id equals i.GetValue("id")
                                 select new {
                                     id = self.NewId,
                                     code = j.states,
                                     style_code = j.style_id,
                                     msell_id = data.id,
                                     style_id = j.id,
                                     clothing_id = i.GetValue("clothing_id"),
                                     nums = i.GetInt32("nums"),
                                     j_cost = i.GetDecimal("j_cost"),
                                     j_price = i.GetDecimal("j_price"),
                                     x_price = i.GetDecimal("x_price"),
                                     discount = i.GetDecimal("discount"),
                                     s_price = i.GetDecimal("s_price"),
                                     fcalcprice = i.GetDecimal("fcalcprice"),
                                     fssums = i.GetDecimal("fssums"),
                                     fcalcsums = i.GetDecimal("fcalcsums"),
                                     back = i.GetValue("back"),
                                     vipcentum = i.GetValue("vipcentum"),
                                     vipdiscount = i.GetValue("vipdiscount"),
                                     vips_price = i.GetValue("vips_price"),
                                     cr_name = i.GetValue("cr_name"),
                                     cr_date = i.GetValue("cr_date"),
                                     comment = i.GetValue("comment"),
                                     emp_id = i.GetValue("emp_id"),
                                     t_dis = i.GetValue("t_dis"),
                                     t_price = i.GetValue("t_price"),
                                     t_sums = i.GetValue("t_sums"),
                                 });
                foreach (var item in moves_sub) {
                    self.TableInsert(db, "u_msellsub", new {
                        id = item.id,
                        msell_id = item.msell_id,
                        style_id = item.style_id,
                        clothing_id = item.clothing_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        discount = item.discount,
                        s_price = item.s_price
                    });
                }
                // Style codes start at L00001 and follow the style_id order of the rows.
                int seq = 1;
                foreach (var item in moves) {
                    self.TableInsert(db, "u_msellstyle", new {
                        id = item.id,
                        stylecode = "L" + seq.ToString().PadLeft(5, '0'),
                        styleid = item.style_id,
                        msell_id = item.msell_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        s_price = item.s_price,
                        discount = item.discount,
                        comment = item.comment
                    });
                    seq++;
                }
                #endregion
                //商品主表统计
                DbObject en_summany = dao.GetMSellSummany(db, data.id);
                var sum = new { znums = en_summany.GetValue("znums"), spsums = en_summany.GetValue("spsums"), jcsums = en_summany.GetValue("jcsums"), xpsums = en_summany.GetValue("xpsums"), jpsums = en_summany.GetValue("jpsums") };
                // The bill's totals are recomputed from its own rows before prices are refreshed
                // and the bill is audited.
                dao.UpdateMSellSummany(db, sum, data.id);
                new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, data.id, 1022005);
                #region 跨区调拨单审核
                // The audit runs ChkSure, Sure and GetSure in that order with DateTime.Now, as in
                // OrderToMove.
                DSMsell dsAudit = new DSMsell(self.Params);
                dsAudit.ChkSure(db, data.id, DateTime.Now, remark);
                dsAudit.Sure(db, data.id, DateTime.Now, remark);
                dsAudit.GetSure(db, data.id, DateTime.Now, remark);
                #endregion
                // Data and MessageInfo carry the cross-merchant bill's id and code for AddRetail's
                // message.
                cde.Success = true;
                cde.Data = data.id;
                cde.MessageInfo = data.code;
            } catch (Exception ex) {
                // The caught message is prefixed with "跨区调拨单生成失败:". AddRetail then rolls back and
                // adds its own prefix.
                cde.Success = false;
                cde.MessageInfo = "跨区调拨单生成失败:" + ex.Message;
                return cde;
            }
            return cde;
        }
        #endregion
        #region 订单转跨区调拨通知单和跨区调拨单
        /// <summary>
        /// Same two-stage flow as OrderToMovePlanAndMove, with a plan of type kqcg refreshed with
        /// 1022002. The second stage builds a u_msell bill from the plan's stored rows, using
        /// AddMsellStyle and AddMsellSub. It returns the cross-merchant bill's id and code.
        /// </summary>
        private CloudDataEntity OrderToMovePlanAndMSell(DbBase db, string id, DbObject en_dpt, DbObject en_setdpt) {
            CloudDataEntity cde = new CloudDataEntity();        
            DARetail dao = new DARetail();
            DASystemFormBill dao_Code = new DASystemFormBill();
            CloudDataEntity de = new CloudDataEntity();
            try {
                DbObject en_order = dao.GetOrder(db, id);
                #region 调拨通知单
                string moveplanid = self.NewId;
                // The plan takes its code from form type jo, the same form type used for plans in
                // OrderToMovePlanAndMove; only the plan type enum differs.
                string moveplan_bill = dao_Code.GetID(db, EnumFormType.jo, self.UserId, moveplanid);
                string remark = "线上订单[" + en_order.GetValue("bill") + "]自动生成跨区调拨通知单和跨区调拨单";
                var moveplan_data = new {
                    id = moveplanid,
                    states = 0,
                    order_id = id,
                    code = moveplan_bill,
                    bill = en_order.GetValue("bill"),
                    selltype = en_order.GetValue("selltype"),
                    salestype = en_order.GetValue("salestype"),
                    movetype = en_order.GetValue("selltype"),
                    type = enum_u_moveplan_d_type.kqcg,
                    source_cid = en_setdpt.GetString("merchant_id"),
                    setdepot_id = en_order.GetString("setdepot_id"),
                    depot_id = en_order.GetString("depot_id"),
                    target_cid = en_dpt.GetString("merchant_id"),
                    date_biz = en_order.GetValue("set_date"),
                    run_date = en_order.GetValue("set_date"),
                    znums = en_order.GetValue("znums"),
                    spsums = en_order.GetValue("spsums"),
                    xpsums = en_order.GetValue("xpsums"),
                    jcsums = en_order.GetValue("jcsums"),
                    jpsums = en_order.GetValue("jpsums"),
                    system_date = self.GetDate,
                    comment = en_order.GetValue("comment"),
                    print_num = 0,
                    upload_statu = 0,
                    close_date = self.GetDate,
                    close_id = self.UserId,
                    close_man = self.UserName,
                };
                self.TableInsert(db, "u_moveplan", moveplan_data);
                #region 商品子表
                DbArray en_moveplan_child = dao.GetOrderSub(db, id);
                // ToList keeps each plan style row id stable for the join and for the
                // u_moveplanstyle insert.
                var moves = en_moveplan_child.OrderBy(t1 => t1.GetString("style_id")).Select(t1 => new {
                    id = self.NewId,
                    states = t1.GetInt32("states"),
                    boxid = t1.GetValue("boxid"),
                    sub_id = t1.GetValue("id"),
                    style_id = t1.GetString("style_id"),
                    moveplan_id = moveplan_data.id,
                    nums = t1.GetInt32("nums"),
                    j_cost = t1.GetValue("j_cost"),
                    j_price = t1.GetValue("j_price"),
                    x_price = t1.GetValue("x_price"),
                    s_price = t1.GetValue("s_price"),
                    discount = t1.GetValue("discount"),
                    comment = t1.GetValue("comment")
                }).ToList();
                var moves_sub = (from j in moves
                                 join i in en_moveplan_child on j.sub_id equals i.GetValue("id")
                                 select new {
                                     id = self.NewId,
                                     code = j.states,
                                     style_code = j.style_id,
                                     moveplan_id = moveplan_data.id,
                                     style_id = j.id,
                                     clothing_id = i.GetValue("clothing_id"),
                                     nums = i.GetInt32("nums"),
                                     j_cost = i.GetDecimal("j_cost"),
                                     j_price = i.GetDecimal("j_price"),
                                     x_price = i.GetDecimal("x_price"),
                                     discount = i.GetDecimal("discount"),
                                     s_price = i.GetDecimal("s_price"),
                                     fcalcprice = i.GetDecimal("fcalcprice"),
                                     fssums = i.GetDecimal("fssums"),
                                     fcalcsums = i.GetDecimal("fcalcsums"),
                                     back = i.GetValue("back"),
                                     vipcentum = i.GetValue("vipcentum"),
                                     vipdiscount = i.GetValue("vipdiscount"),
                                     vips_price = i.GetValue("vips_price"),
                                     cr_name = i.GetValue("cr_name"),
                                     cr_date = i.GetValue("cr_date"),
                                     comment = i.GetValue("comment"),
                                     emp_id = i.GetValue("emp_id"),
                                     t_dis = i.GetValue("t_dis"),
                                     t_price = i.GetValue("t_price"),
                                     t_sums = i.GetValue("t_sums"),
                                 });
                // Plan detail rows carry the plan style row id in style_id, which the second stage
                // remaps to the new bill's style rows.
                foreach (var item in moves_sub) {
                    self.TableInsert(db, "u_moveplansub", new {
                        id = item.id,
                        moveplan_id = item.moveplan_id,
                        style_id = item.style_id,
                        clothing_id = item.clothing_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        discount = item.discount,
                        s_price = item.s_price
                    });
                }
                // Plan style rows are numbered from L00001 in style_id order.
                int seq = 1;
                foreach (var item in moves) {
                    self.TableInsert(db, "u_moveplanstyle", new {
                        id = item.id,
                        stylecode = "L" + seq.ToString().PadLeft(5, '0'),
                        styleid = item.style_id,
                        moveplan_id = item.moveplan_id,
                        nums = item.nums,
                        j_cost = item.j_cost,
                        j_price = item.j_price,
                        x_price = item.x_price,
                        s_price = item.s_price,
                        discount = item.discount,
                        comment = item.comment
                    });
                    seq++;
                }
                #endregion

                //商品主表统计
                DbObject en_summany = dao.GetMovePlanSummany(db, moveplan_data.id);
                var sum = new { znums = en_summany.GetValue("znums"), spsums = en_summany.GetValue("spsums"), jcsums = en_summany.GetValue("jcsums"), xpsums = en_summany.GetValue("xpsums"), jpsums = en_summany.GetValue("jpsums") };
                // The plan's totals are recomputed from its rows before ChkSure and Sure confirm
                // it.
                dao.UpdateMovePlanSummany(db, sum, moveplan_data.id);
                new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, moveplan_data.id, 1022002);
                #region 审核调拨通知单
                DSMovePlan dsCheckMove = new DSMovePlan(self.Params);
                dsCheckMove.ChkSure(db, moveplan_data.id, DateTime.Now, remark);
                dsCheckMove.Sure(db, moveplan_data.id, DateTime.Now, remark);
                #endregion
                #endregion

                #region 跨区调拨单
                // The cross-merchant bill is built from the plan as stored after confirmation,
                // reading setmerchant_id and merchant_id from the returned record.
                DbObject en_moveplan = dao.GetMovePlan(db, moveplanid);
                string msellid = self.NewId;
                string billmsell = dao_Code.GetID(db, EnumFormType.kq, self.UserId, msellid);
                // order_id holds the plan id and remark the plan code. comment is this method's
                // generated remark text.
                var msell_data = new {
                    id = msellid,
                    states = 0,
                    code = billmsell,
                    order_id = en_moveplan.GetValue("id"),
                    remark = en_moveplan.GetValue("code"),
                    bill = en_moveplan.GetValue("bill"),
                    selltype = en_moveplan.GetValue("selltype"),
                    salestype = en_moveplan.GetValue("salestype"),
                    movetype = en_moveplan.GetValue("selltype"),
                    type = enum_u_msell_d_type.normal,
                    source_cid = en_moveplan.GetString("setmerchant_id"),
                    setdepot_id = en_moveplan.GetString("setdepot_id"),
                    depot_id = en_moveplan.GetString("depot_id"),
                    target_cid = en_moveplan.GetString("merchant_id"),
                    date_biz = en_moveplan.GetValue("set_date"),
                    run_date = en_moveplan.GetValue("set_date"),
                    znums = en_moveplan.GetValue("znums"),
                    spsums = en_moveplan.GetValue("spsums"),
                    xpsums = en_moveplan.GetValue("xpsums"),
                    jcsums = en_moveplan.GetValue("jcsums"),
                    jpsums = en_moveplan.GetValue("jpsums"),
                    system_date = self.GetDate,
                    comment = remark,
                    print_num = 0,
                    upload_statu = 0,
                    rsend_statu = 0,
                    rrecv_statu = 0,
                    source_statu = 0,
                    create_date = self.GetDate,
                    create_id = self.UserId,
                    create_name = self.UserName,
                };
                self.TableInsert(db, "u_msell", msell_data);
                DbArray dt_item = dao.GetMovePlanStyle(db, moveplanid);
                // Maps each plan style row's style_id to the new bill style row id, so the detail
                // rows below can be attached to the right style row.
                DbObject en_styleid = new DbObject();
                int stylecode = 1;
                foreach (DbObject item in dt_item) {
                    string styleid = self.NewId;
                    en_styleid.Set(item.GetString("style_id"), styleid);
                    var mvsty = new {
                        id = styleid,
                        msell_id = msell_data.id,
                        stylecode = "L" + stylecode.ToString().PadLeft(5, '0'),
                        styleid = item.GetValue("style_id"),
                        nums = item.GetValue("nums"),
                        j_cost = item.GetValue("j_cost"),
                        j_price = item.GetValue("j_price"),
                        x_price = item.GetValue("x_price"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("s_price")
                    };
                    dao.AddMsellStyle(db, mvsty);
                    stylecode++;
                }
                DbArray dt_sub = dao.GetMovePlanSub(db, moveplanid);
                // Each plan detail row becomes one bill detail row, pointed at its new style row
                // through en_styleid.
                foreach (DbObject item in dt_sub) {
                    string subid = self.NewId;
                    var mvsub = new {
                        id = subid,
                        msell_id = msell_data.id,
                        style_id = en_styleid.GetValue(item.GetString("style_id")),
                        clothing_id = item.GetValue("clothing_id"),
                        nums = item.GetInt32("nums"),
                        j_cost = item.GetDecimal("j_cost"),
                        j_price = item.GetDecimal("j_price"),
                        x_price = item.GetDecimal("x_price"),
                        discount = item.GetDecimal("discount"),
                        s_price = item.GetDecimal("s_price"),
                        comment = item.GetValue("comment")
                    };
                    dao.AddMsellSub(db, mvsub);
                }
                #endregion
                // The price refresh uses the same number as OrderToMSell, since both produce
                // u_msell bills.
                new BLStylePriceRefreshPublic(self.Params).RefreshPricePublic(db, msell_data.id, 1022005);
                // Data and MessageInfo carry the cross-merchant bill's id and code; the plan's
                // code appears only in the bill's remark field.
                de.Success = true;
                de.Data = msell_data.id;
                de.MessageInfo = msell_data.code;
            } catch (Exception ex) {
                // Any exception in either stage ends with this message, and AddRetail rolls back
                // the plan and the bill along with the order.
                de.Success = false;
                de.MessageInfo = "跨区调拨通知单和跨区调拨单生成失败:" + ex.Message;
                return de;
            }
            return de;
        }
        #endregion
    }
}
