/*
 * Turns an offline retail order number into stored documents: an order with its item lines, then
 * either an allocation note followed by a delivery note, or a delivery note alone. It also undoes
 * that delivery through a second API entry. AddSellPick validates the request and writes the order
 * inside one transaction, then hands the order id to OrderToQuotaSell or OrderTosell, which read
 * the order back and copy its style and item rows. After the commit, EditPickState marks the new
 * delivery note for picking on a separate connection. CancelSellPick deletes the delivery and pick
 * records and then reverses approval of the linked allocation note.
 */
using System;
using System.Linq;

using Cloud.Public;
using Cloud.Public.Entity;
using CALDEREN.TalraRix.DataAccess;
using Cloud.Public.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.DataService.BusinessLogic;

namespace CALDEREN.TalraRix.BusinessLogic
{
    /// <summary>
    /// Both API methods read their input from self.GetDbObject and start from a failure
    /// VelretecCloudDataEntity ("调用失败!"). Each validation that fails only replaces its MessageInfo
    /// and returns, so nothing is written before the first BeginTransaction.
    /// </summary>
    [ApiAttr("V+生成线下待捡货状态发货单")]
    public class BLSellPick_SM : BaseBusiness
    {
        #region 新API接口

        /// <summary>
        /// Validates the request, then saves an order, its item lines and the follow-on documents
        /// in one transaction. Which helper builds the documents depends on system parameter
        /// P1001021. Success returns the new delivery note's bill number as JSON in Data.
        /// </summary>
        [ApiAttr(api = "velretec.sell.add.sellpick", name = "待捡货状态发货单生成")]
        public CloudDataEntity AddSellPick()
        {
            #region 参数规则
            /*velretec.sell.add.sellpick
            所属模块：线下/线下发货管理器
            接口功能：创建待捡货状态发货单
            0.Retailtrade 账号及19号api_key

            1 Retail       string     线下订单编号
            2 dType        int        单据类型 订单3;正品配发13;线上订单(订转发)7;发货单(发转调)18	

            3 setDepotId   string     发货店仓Id
            4 depotid      string     订单发货店仓编号(转入店仓)
            5 setdate      string     发货单日期
            6 retailSubModel	RetailSubModel	摘要信息

            RetailSubModel
            1 ClothingId string		商品id
            2 Nums		int		    数量
            3	Xprice	  decimal		吊牌价
            4   discount  decimal    折扣
            5	Sprice	  decimal		零售价
            6	Fcalcprice decimal	单价
            7 comment     string      注释 
            */

            VelretecCloudDataEntity _entity = new VelretecCloudDataEntity(false, "调用失败!");
            // Only these six keys are required; selltype, salestype and comment are read later for
            // the order row but are not checked here.
            var objKeys = new string[] { "retail", "dtype", "setdepotid", "depotid", "setdate", "retailSubModel" };
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, objKeys);
            #endregion
            using (DbBase db = self.GetDbBase())
            {
                #region 数据约束
                var daSellPick = new DASellPick();
                var daDepot = new DADepot();
                var blRefresh = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                var retail = self.GetDbObject.GetString("retail");
                // The retail number may back at most one order and one delivery note; either
                // existing match stops the call before any write.
                if (daSellPick.ExistsOrder(db, new { retail }))
                {
                    _entity.MessageInfo = retail + "此单已生成订单!"; return _entity;
                }
                if (daSellPick.ExistsSell(db, new { retail }))
                {
                    _entity.MessageInfo = retail + "此单已生成发货单!"; return _entity;
                }
                //订单所属店铺信息
                DbObject orderDepot = daDepot.getDepotInfo(db, self.GetDbObject);
                // A lookup that returns null, an empty object or a row without id is treated the
                // same way, as a missing order depot.
                if (orderDepot == null || orderDepot.Count == 0)
                {
                    _entity.MessageInfo = "订单所属店铺不存在,请核查!"; return _entity;
                }
                if (string.IsNullOrEmpty(orderDepot.GetString("id")))
                {
                    _entity.MessageInfo = "订单所属店铺不存在,请核查!"; return _entity;
                }
                string depot_id = orderDepot.GetString("id");
                string depot_m_id = orderDepot.GetString("merchant_id");

                //订单发货地信息
                DbObject retailDepot = new DbObject();
                // The same getDepotInfo lookup is reused for the shipping depot by building a
                // one-key object that puts setdepotid under the "depotid" key the order-depot
                // lookup reads.
                retailDepot.Add("depotid", self.GetDbObject.GetString("setdepotid"));
                DbObject setDepot = daDepot.getDepotInfo(db, retailDepot);
                if (setDepot == null || setDepot.Count == 0)
                {
                    _entity.MessageInfo = "订单发货店铺不存在,请核查!"; return _entity;
                }
                if (string.IsNullOrEmpty(setDepot.GetString("id")))
                {
                    _entity.MessageInfo = "订单发货店铺不存在,请核查!"; return _entity;
                }
                DSFormPublic dsPublic = new DSFormPublic();
                // When CheckDepotForStore returns false for the shipping depot, the call is
                // rejected with the message that the shipping location cannot be a store.
                if (dsPublic.CheckDepotForStore(db, setDepot.GetString("id")) == false)
                {
                    _entity.MessageInfo = "发货地不能为店铺！";
                    return _entity;
                }
                string setdepot_id = setDepot.GetString("id");
                string setdepot_m_id = setDepot.GetString("merchant_id");
                //配发时间为发货时间,不受系统时间影响
                DateTime setdate = self.GetDbObject.GetDateTime("setdate");
                // Compare returns >0 only when setdate is later than self.GetDate, so a date equal
                // to the current time is accepted; with GetDate at 10:00, a setdate of 10:01 the
                // same day is rejected.
                if (DateTime.Compare(setdate, self.GetDate) > 0)
                {
                    _entity.MessageInfo = "setdate单据日期不能大于当前时间!";
                    return _entity;
                }
                //验证商品
                DbArray repairSubList = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSubModel").ToString());
                DAHelp.CheckContainsPram(repairSubList, new string[] { "clothingid", "nums" });
                foreach (var item in repairSubList)
                {
                    // Every SKU is checked before the transaction opens, so the first unknown
                    // clothingid aborts the call with nothing written.
                    if (!daSellPick.ExistsSku(db, new { clothingid = item.GetValue("clothingid") }))
                    {
                        _entity.MessageInfo = item.GetValue("clothingid") + ":此商品不存在!"; return _entity;
                    }
                }
                #endregion
                #region 初始保存
                // From here on every write shares this transaction, including those in
                // OrderToQuotaSell and OrderTosell, which receive the same db.
                db.BeginTransaction();
                Cloud.Public.DataAccess.system.DASystemFormBill daBill = new Cloud.Public.DataAccess.system.DASystemFormBill();
                string orderId = self.NewId;
                // The order's bill is a fresh id rather than a number from DASystemFormBill, and
                // the later documents copy this value into their own bill field.
                string orderBill = self.NewId;
                // The order is stored with order_type 线上订单 and both check flags at 0; cz_code
                // keeps the caller's retail number, which the helpers later copy as rel_code.
                daSellPick.addOrder(db, new
                {
                    id = orderId,
                    states = 0,
                    bill = orderBill,
                    cz_code = retail,
                    selltype = self.GetDbObject.GetString("selltype"),
                    salestype = self.GetDbObject.GetString("salestype"),
                    order_type = enum_u_sell_d_type.线上订单,
                    depot_id = depot_id,
                    setdepot_id = setdepot_id,
                    set_date = setdate,
                    send_date = self.GetDate,
                    comment = self.GetDbObject.GetString("comment"),
                    chk_sure = 0,
                    send_flag = 0,
                    create_date = self.GetDate,
                    create_user = self.UserName,
                    create_userid = self.UserId
                });
                // The order id is new, so this delete clears nothing that the inserts below would
                // not write anyway.
                daSellPick.delOrderSub(db, orderId);
                foreach (var item in repairSubList)
                {
                    // Each line's amount is fcalcprice times nums, computed here instead of taken
                    // from the caller; for example fcalcprice 59.90 with nums 3 stores amount
                    // 179.70.
                    int res = daSellPick.insertOrderSub(db, new
                    {
                        id = base.self.NewId,
                        states = 0,
                        order_id = orderId,
                        clothing_id = item.GetValue("clothingid"),
                        nums = item.GetValue("nums"),
                        x_price = item.GetValue("xprice"),
                        discount = item.GetValue("discount"),
                        s_price = item.GetValue("sprice"),
                        price = item.GetValue("fcalcprice"),
                        amount = Convert.ToDecimal(item.GetValue("fcalcprice")) * Convert.ToInt32(item.GetValue("nums")),
                        d_comment = 0,//不再保存店铺备注
                        comment = item.GetValue("comment"),
                        create_user = self.UserName,
                        create_date = self.GetDate
                    });
                    // A line insert reporting zero or fewer rows rolls back the whole order,
                    // including the header already written.
                    if (res <= 0)
                    {
                        db.Rollback();
                        _entity.MessageInfo = "订单明细SKU：" + item.GetValue("clothingid") + "记录失败!";
                        return _entity;
                    }
                }
                // The order totals are refreshed only after all lines exist, because the helpers
                // read the order back and copy its style and item rows.
                blRefresh.RefreshOrderFooter(db, orderId);

                //创建配货单及发货单
                int order_sell = 1;//1-正常流程
                // The helper-only path is taken only when P1001021 equals the exact text
                // "仅待捡货发货单"; a null, empty or any other value keeps order_sell at 1.
                if (!string.IsNullOrEmpty(self.SystemParams.GetString("P1001021"))
                    && self.SystemParams.GetString("P1001021") == "仅待捡货发货单")
                {
                    order_sell = 0;
                }
                if (order_sell == 1)
                {
                    // The shipping depot's merchant becomes setmerchant_id and the order depot's
                    // merchant becomes merchant_id on the allocation and delivery notes.
                    var SaveResult = OrderToQuotaSell(db, orderId, setdepot_m_id, depot_m_id);
                    if (SaveResult.Success == true)
                    {
                        _entity = new VelretecCloudDataEntity(true, "配货发货单生成成功!", 1);
                        // Both helpers put the delivery note's bill number in MessageInfo, so Data
                        // carries that number serialized as JSON.
                        _entity.Data = JsonHelper.ModelToJson(SaveResult.MessageInfo);
                        // The commit comes before EditPickState, which opens its own connection;
                        // any exception it throws leaves the committed order and notes in place.
                        // Data is the delivery note id and Value is the allocation note id.
                        db.Commit();
                        //通知拣货传入发货单ID,非配货单ID
                        EditPickState(SaveResult.Data, 1, SaveResult.Value);
                    }
                    else
                    {
                        // Only a result with Success set to true commits; any other outcome
                        // discards the order together with any partly built notes.
                        _entity = new VelretecCloudDataEntity(false, "配货发货单生成失败!");
                        db.Rollback();
                    }
                }
                else
                {
                    // This path skips the allocation note, and the delivery note links straight to
                    // the order.
                    var SaveResult = OrderTosell(db, orderId, setdepot_m_id, depot_m_id);
                    if (SaveResult.Success == true)
                    {
                        _entity = new VelretecCloudDataEntity(true, "发货单生成成功!", 1);
                        _entity.Data = JsonHelper.ModelToJson(SaveResult.MessageInfo);
                        // EditPickState receives quota_type 0 and an empty quota id, so it marks
                        // the note for picking but adds no form relation.
                        db.Commit();
                        //通知拣货传入发货单ID,非配货单ID
                        EditPickState(SaveResult.Data, 0, "");
                    }
                    else
                    {
                        _entity = new VelretecCloudDataEntity(false, "发货单生成失败!");
                        db.Rollback();
                    }
                }
                #endregion
            }
            // The entity still reads "调用失败!" only if no branch replaced it; every branch that
            // reaches here has set a new message.
            return _entity;
        }

        /// <summary>
        /// Builds an allocation note from the stored order, checks and confirms it, then builds a
        /// delivery note from that note. Everything runs on the caller's db and transaction, and
        /// the method returns the two new ids and the delivery bill number.
        /// </summary>
        private CloudDataEntity OrderToQuotaSell(DbBase db, string id, string setmerchant_id, string merchant_id)
        {
            CloudDataEntity _entity = new CloudDataEntity();

            DASellPick da = new DASellPick();
            Cloud.Public.DataAccess.system.DASystemFormBill daBill = new Cloud.Public.DataAccess.system.DASystemFormBill();

            // The order is read back through db, so it sees the uncommitted rows AddSellPick has
            // just written in the same transaction.
            var order = da.GetOrder(db, id);

            #region 发货单数据

            //添加配货单
            var quota_id = base.self.NewId;
            // The allocation note's form number is issued against quota_id, the id the row is
            // about to be stored under.
            var quota_bill = daBill.GetID(db, EnumFormType.配货单, base.self.UserId, quota_id);

            // The allocation note keeps the order's states and bill, points back with rel_id set
            // to the order id, and takes rel_code from the order's cz_code, the original retail
            // number.
            da.AddQuota(db, new
            {
                id = quota_id,
                states = order.GetValue("states"),
                code = quota_bill,
                bill = order.GetValue("bill"),
                rel_id = id,
                rel_code = order.GetValue("cz_code"),
                cz_type = "调拨发货",
                cz_pattern = "线上订单",
                order_type = enum_u_quota_d_type.线上订单,
                setmerchant_id = setmerchant_id,
                setdepot_id = order.GetString("setdepot_id"),
                depot_id = order.GetString("depot_id"),
                merchant_id = merchant_id,
                set_date = order.GetValue("set_date"),
                get_date = base.self.GetDate,
                comment = order.GetValue("comment"),
                chk_sure = 0,
                send_flag = 0,
                down_flag = 0,
                is_confim = 0,
                create_date = base.self.GetDate,
                create_userid = base.self.UserId,
                create_user = base.self.UserName
            });

            #endregion

            #region  调拨发货商品信息

            // Getstyle returns the order grouped by style; each style gets a new row id here.
            var Styles = da.Getstyle(db, id);
            DbObject dicStyleId = new DbObject();
            int nNumber = 1;

            foreach (var style in Styles)
            {
                var style_id = base.self.NewId;
                // dicStyleId maps an order style_id to the new allocation style row, so item lines
                // can be attached to their style row below.
                dicStyleId.Set(style.GetString("style_id"), style_id);

                // Style rows are numbered in reading order as "L" plus five zero-padded digits:
                // the first is L00001 and the twelfth is L00012.
                da.AddQuotaStyle(db, new
                {
                    id = style_id,
                    main_id = quota_id,
                    number = "L" + nNumber.ToString().PadLeft(5, '0'),//6
                    style_id = style.GetValue("style_id"),//7
                    nums = style.GetValue("nums"),//8
                    j_cost = style.GetValue("j_cost"),
                    j_price = style.GetValue("j_price"),//11
                    x_price = style.GetValue("x_price"),//12
                    discount = style.GetValue("discount"),
                    s_price = style.GetValue("s_price")//13
                });
                nNumber++;
            }

            // Item lines come from the order, and styleorsku_id is looked up through dicStyleId by
            // each line's style_id.
            foreach (var subItem in da.GetOrderSub(db, id))
            {
                var sub_id = base.self.NewId;

                da.AddQuotaSub(db, new
                {
                    id = sub_id,
                    main_id = quota_id,
                    styleorsku_id = dicStyleId.GetValue(subItem.GetString("style_id")),
                    clothing_id = subItem.GetValue("clothing_id"),
                    nums = subItem.GetInt32("nums"),
                    j_cost = subItem.GetDecimal("j_cost"),
                    j_price = subItem.GetDecimal("j_price"),
                    x_price = subItem.GetDecimal("x_price"),
                    discount = subItem.GetDecimal("discount"),
                    s_price = subItem.GetDecimal("s_price"),
                    comment = subItem.GetValue("comment")
                });
            }

            // Summary totals are refreshed from the stored lines before the price refresh, which
            // receives its own form code for this note type.
            new Cloud.Public.BusinessLogic.domain.BLRefreshSummary().RefreshQuota(db, quota_id);
            new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(base.self.Params).RefreshPricePublic(db, quota_id, 1021001);

            // The same text, containing the order's bill, is written as the note for both the
            // check and the confirm step.
            var chk_sure_orderquotamoney = "线上订单[" + order.GetValue("bill").ToString() + "]自动生成配货单";
            DSQuota reViewedQuota = new DSQuota(base.self.Params);
            // ChkSure runs before Sure, both stamped with the machine clock (DateTime.Now) rather
            // than self.GetDate, so the allocation note is checked and confirmed before the
            // delivery note is built from it.
            reViewedQuota.ChkSure(db, quota_id, System.DateTime.Now, chk_sure_orderquotamoney);
            reViewedQuota.Sure(db, quota_id, System.DateTime.Now, chk_sure_orderquotamoney);

            #endregion

            #region 采购发货信息

            // The allocation note is read back after confirmation, so the delivery note copies its
            // stored values rather than the order's.
            DbObject quota = da.GetQuota(db, quota_id);

            var sell_id = base.self.NewId;
            var Bill = daBill.GetID(db, EnumFormType.调拨发货, base.self.UserId, sell_id);

            // The delivery note links to the allocation note through rel_id and rel_code. It is
            // created already confirmed (is_sure 1), with is_confim 1 and both payment fields at
            // 0, and takes its merchants, depots, dates and rate fields from the allocation row.
            da.AddSell(db, new
            {
                id = sell_id,
                states = 0,
                code = Bill,
                bill = quota.GetValue("bill"),
                rel_id = quota.GetValue("id"),
                rel_code = quota.GetValue("code"),
                order_type = enum_u_sell_d_type.线上订单,
                setmerchant_id = quota.GetString("setmerchant_id"),
                setdepot_id = quota.GetString("setdepot_id"),
                merchant_id = quota.GetString("merchant_id"),
                depot_id = quota.GetString("depot_id"),
                set_date = quota.GetValue("set_date"),
                get_date = quota.GetValue("get_date"),
                send_date = base.self.GetDate,
                comment = quota.GetValue("comment"),
                comment1 = quota.GetValue("comment1"),
                selltype = quota.GetValue("selltype"),
                salestype = quota.GetValue("salestype"),
                chk_sure = 0,
                down_flag = 0,
                create_date = base.self.GetDate,
                create_userid = base.self.UserId,
                create_user = base.self.UserName,
                is_sure = 1,//订转发默认确认
                is_confim = 1,//订转发默认为代销
                start_payment = 0,//代销金额为0
                reality_payment = 0,
                backrate = quota.GetValue("backrate"),
                backdate = quota.GetValue("backdate"),
                djkj_rate = quota.GetValue("djkj_rate"),
            });

            //发货单商品信息
            var Quotastyles = da.GetQuotaStyle(db, quota_id);
            // A second map is needed because delivery style rows get new ids; it is keyed by each
            // allocation style row's style_id.
            DbObject dicRetailQuotaStyleId = new DbObject();
            int sellnNumber = 1;

            foreach (var style in Quotastyles)
            {
                var style_id = base.self.NewId;
                dicRetailQuotaStyleId.Set(style.GetString("style_id"), style_id);

                da.AddSellStyle(db, new
                {
                    id = style_id,
                    main_id = sell_id,
                    number = "L" + sellnNumber.ToString().PadLeft(5, '0'),//6
                    style_id = style.GetValue("style_id"),//7
                    nums = style.GetValue("nums"),//8
                    j_cost = style.GetValue("j_cost"),
                    j_price = style.GetValue("j_price"),//11
                    x_price = style.GetValue("x_price"),//12
                    discount = style.GetValue("discount"),
                    s_price = style.GetValue("s_price"),//13
                });
                sellnNumber++;
            }

            // Item lines are read from the order again, not from the allocation note, and are
            // attached to delivery style rows through the second map.
            foreach (var subItem in da.GetOrderSub(db, id))
            {
                var sub_id = base.self.NewId;

                da.AddSellSub(db, new
                {
                    id = sub_id,
                    main_id = sell_id,
                    styleorsku_id = dicRetailQuotaStyleId.GetValue(subItem.GetString("style_id")),
                    clothing_id = subItem.GetValue("clothing_id"),
                    nums = subItem.GetInt32("nums"),
                    j_cost = subItem.GetDecimal("j_cost"),
                    j_price = subItem.GetDecimal("j_price"),
                    x_price = subItem.GetDecimal("x_price"),
                    discount = subItem.GetDecimal("discount"),
                    s_price = subItem.GetDecimal("s_price"),
                    comment = subItem.GetValue("comment")
                });
            }

            // Totals and prices are refreshed for the delivery note in the same order as for the
            // allocation note, with the delivery form code.
            new Cloud.Public.BusinessLogic.domain.BLRefreshSummary().RefreshSell(db, sell_id);
            new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(base.self.Params).RefreshPricePublic(db, sell_id, 1021002);
            #endregion
            // Success is set only after every insert and refresh has returned, and the caller uses
            // Data, MessageInfo and Value in that order of meaning.
            _entity.Success = true;
            _entity.Data = sell_id;//返回发货单编号
            _entity.MessageInfo = Bill;//返回发货单号
            _entity.Value = quota_id;//返回配货单编号
            return _entity;
        }

        /// <summary>
        /// Builds only a delivery note directly from the order, under a new id that its bill
        /// number is issued against.
        /// </summary>
        private CloudDataEntity OrderTosell(DbBase db, string id, string setmerchant_id, string merchant_id)
        {
            CloudDataEntity _entity = new CloudDataEntity();

            DASellPick da = new DASellPick();
            Cloud.Public.DataAccess.system.DASystemFormBill daBill = new Cloud.Public.DataAccess.system.DASystemFormBill();

            //订单
            var sell_id = base.self.NewId;
            DbObject order = da.GetOrder(db, id);

            #region 采购发货信息

            // The bill number is issued against sell_id, the delivery note's own id.
            var Bill = daBill.GetID(db, EnumFormType.调拨发货, base.self.UserId, sell_id);

            // Unlike the allocation path, this note links straight to the order and keeps its
            // states. It starts unconfirmed (is_sure 0), and the payment, backrate, backdate and
            // djkj_rate fields are zeroed instead of copied.
            da.AddSell(db, new
            {
                id = sell_id,
                states = order.GetValue("states"),
                code = Bill,
                bill = order.GetValue("bill"),
                rel_id = id,
                rel_code = order.GetValue("cz_code"),
                cz_type = "调拨发货",
                cz_pattern = "线上订单",
                order_type = enum_u_sell_d_type.线上订单,
                setmerchant_id = setmerchant_id,
                setdepot_id = order.GetString("setdepot_id"),
                depot_id = order.GetString("depot_id"),
                merchant_id = merchant_id,
                set_date = order.GetValue("set_date"),
                get_date = base.self.GetDate,
                comment = order.GetValue("comment"),
                chk_sure = 0,
                down_flag = 0,
                is_sure = 0,
                is_confim = 0,
                start_payment = 0,//代销金额为0
                reality_payment = 0,
                backrate = 0,
                backdate = 0,
                djkj_rate = 0,
                create_date = base.self.GetDate,
                create_userid = base.self.UserId,
                create_user = base.self.UserName
            });

            //调拨明细
            var Styles = da.Getstyle(db, id);
            // dicStyleId maps each order style_id to its new delivery style row; numbering again
            // starts at L00001.
            DbObject dicStyleId = new DbObject();
            int sellnNumber = 1;
            foreach (var style in Styles)
            {
                var style_id = base.self.NewId;
                dicStyleId.Set(style.GetString("style_id"), style_id);

                da.AddSellStyle(db, new
                {
                    id = style_id,
                    main_id = sell_id,
                    number = "L" + sellnNumber.ToString().PadLeft(5, '0'),//6
                    style_id = style.GetValue("style_id"),//7
                    nums = style.GetValue("nums"),//8
                    j_cost = style.GetValue("j_cost"),
                    j_price = style.GetValue("j_price"),//11
                    x_price = style.GetValue("x_price"),//12
                    discount = style.GetValue("discount"),
                    s_price = style.GetValue("s_price"),//13
                });
                sellnNumber++;
            }

            // Each order line is copied as a delivery line and attached to its style row by its
            // style_id.
            foreach (var subItem in da.GetOrderSub(db, id))
            {
                var sub_id = base.self.NewId;

                da.AddSellSub(db, new
                {
                    id = sub_id,
                    main_id = sell_id,
                    styleorsku_id = dicStyleId.GetValue(subItem.GetString("style_id")),
                    clothing_id = subItem.GetValue("clothing_id"),
                    nums = subItem.GetInt32("nums"),
                    j_cost = subItem.GetDecimal("j_cost"),
                    j_price = subItem.GetDecimal("j_price"),
                    x_price = subItem.GetDecimal("x_price"),
                    discount = subItem.GetDecimal("discount"),
                    s_price = subItem.GetDecimal("s_price"),
                    comment = subItem.GetValue("comment")
                });
            }

            // Totals are refreshed from the stored lines before the price refresh with the
            // delivery form code.
            new Cloud.Public.BusinessLogic.domain.BLRefreshSummary().RefreshSell(db, sell_id);
            new Cloud.Public.BusinessLogic.system.BLStylePriceRefreshPublic(base.self.Params).RefreshPricePublic(db, sell_id, 1021002);
            #endregion
            // No allocation note exists on this path, so Value is left unset.
            _entity.Success = true;
            _entity.Data = sell_id;//返回发货单编号
            _entity.MessageInfo = Bill;
            return _entity;
        }
        /// <summary>
        /// 修改发货单捡货状态
        /// </summary>
        /// <param name="id"></param>
        ///  <param name="quota_type">为1,操作为配货单添加线上订单单据关系</param>
        ///  <param name="quota_id">配货单ID</param>
        private void EditPickState(string id, int quota_type, string quota_id)
        {
            // The delivery note id must be non-empty; CheckStringParams is given error code 301
            // for this parameter.
            base.self.CheckStringParams("单据编号", id, true, 301);
            // This opens a connection separate from the caller's and begins no transaction, so
            // each write below stands on its own.
            using (var db = self.GetDbBase())
            {
                var da = new DASellPick();
                // check_status is read once before any write, so later checks use the state from
                // before bypick is changed.
                var check_status = da.check_status(db, id);
                if (check_status == null)
                {
                    throw new Cloud.Public.Entity.ResultException("此单不存在，不允许此操作！");
                }
                // A note that is already checked (chk_sure not 0) or already flagged bypick is
                // refused with a ResultException, which reaches AddSellPick after its commit.
                if (check_status.GetInt32("chk_sure") != 0)
                {
                    throw new Cloud.Public.Entity.ResultException("发货单已审核，不允许此操作！");
                }
                if (check_status.GetBoolean("bypick") == true)
                {
                    throw new Cloud.Public.Entity.ResultException("发货单已通知捡货，不允许此操作！");
                }
                // The bypick flag is set before the pick record is inserted.
                da.edit(db, new
                {
                    bypick = true
                }, id);
                // Only a pick_states of -1 in the earlier snapshot adds a pick record and the form
                // relation; for any other value only bypick changes.
                if (check_status.GetInt32("pick_states") == -1)
                {
                    //未通知拣货
                    da.insertSellPick(db, new
                    {
                        sellpickid = check_status.GetString("id"),
                        states = 0,
                        print_states = 0,
                        print_times = 0,
                        create_user = base.self.UserName,
                        create_date = base.self.GetDate
                    });
                    // With quota_type 1, the allocation note is linked as formid with codes 1013
                    // and 1012: a missing link is added with boss_match 1, and an existing one is
                    // updated through UptFromRef.
                    if (quota_type == 1)
                    {
                        //判断线上订单单据关系是否已存在
                        if (da.formrefbill(db, quota_id, 1013, 1012) == null)
                        {
                            //新增表头
                            da.AddFromRef(db, new
                            {
                                id = base.self.NewId,
                                deleted = 1,
                                formid = quota_id,
                                formid_type = 1013,
                                bossid = 1012,
                                boss_match = 1//订单完全转单
                            });
                        }
                        else { da.UptFromRef(db, quota_id, 1013); }
                    }                    
                }
            }
        }

        #endregion
        #region 取消待捡货状态发货单 新API接口

        /// <summary>
        /// Undoes AddSellPick for a retail number by deleting its delivery and pick records in a
        /// transaction. After the commit it reverses approval of the linked allocation note, if one
        /// is found, and logs that reversal.
        /// </summary>
        [ApiAttr(api = "velretec.sell.cancel.sellpickremove", name = "待捡货状态发货单删除")]
        public CloudDataEntity CancelSellPick()
        {
            #region 参数规则
            /*velretec.sell.cancel.sellpickremove
            所属模块：线下订单管理器
            接口功能：创建待捡货状态发货单-待捡货状态发货单删除
            0.Retailtrade 账号及19号api_key

            1 Retail     string		线下订单编号
            */

            VelretecCloudDataEntity _entity = new VelretecCloudDataEntity(false, "调用失败!");
            // Only the retail number is required; everything else is found from it.
            var objKeys = new string[] { "retail" };
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, objKeys);
            #endregion
            using (DbBase db = self.GetDbBase())
            {
                var daSellPick = new DASellPick();
                var daDepot = new DADepot();
                var blRefresh = new Cloud.Public.BusinessLogic.domain.BLRefreshSummary();
                var retail = self.GetDbObject.GetString("retail");
                #region 取消数据约束
                // A note that has been shipped or picked cannot be deleted; both checks run before
                // the transaction opens.
                if (daSellPick.ExistsDelSell(db, new { retail }))
                {
                    _entity.MessageInfo = retail + "此单已发货，不能删除!"; return _entity;
                }
                if (daSellPick.ExistsDelSellPick(db, new { retail }))
                {
                    _entity.MessageInfo = retail + "此单已拣货，不能删除!"; return _entity;
                }
                #endregion
                #region 删除发货单
                db.BeginTransaction();
                // The delete is keyed by retail together with the same code pair, 1013 and 1012,
                // that EditPickState stores in the form relation, and it returns the affected row
                // count.
                int sellpick = daSellPick.DelSellandPick(db, new { retail, _type = 1013, boss_type = 1012 });
                if (sellpick > 0)
                {
                    _entity = new VelretecCloudDataEntity(true, "订单发货取消成功!", 1);
                    // The deletion is committed first, so the allocation reversal below runs
                    // outside that transaction and cannot undo it if it throws.
                    db.Commit();
                    //发货单及通知捡货单被删除后,需要反审配货单
                    var checkerInfo = daSellPick.CHK_CZ_Quota(db, retail);
                    // On the P1001021 path no allocation note exists, so a null or empty lookup
                    // returns success at this point.
                    if (checkerInfo == null || checkerInfo.Count <= 0) return _entity;
                    string quotaId = checkerInfo.GetString("id");
                    // The domain OvSureQuota runs first, then the stored procedure
                    // proc_ovsure_quota on the same id, and the log entry stores the looked-up row
                    // as JSON.
                    new Cloud.Domain.BusinessLogic.BLFormSureDomain(base.self.Params, db)
                        .OvSureQuota(quotaId, base.self.GetDate);
                    //反审配货单
                    db.Execute("exec proc_ovsure_quota @id;", new { id = quotaId });
                    //插入单据日志
                    LogHelper2.Add(base.self.UserName, base.self.MenuId, EnumLogType2.OV审核,
                        quotaId, checkerInfo.GetString("code"), base.self.GetDate,
                        JsonHelper.ModelToJson(checkerInfo), "");
                }
                else
                {
                    // A zero count means nothing matched the retail number and codes, so the empty
                    // transaction is rolled back.
                    _entity = new VelretecCloudDataEntity(false, "订单发货取消失败,单据不存在或单据状态已变更!");
                    db.Rollback();
                }
                #endregion
            }
            // The returned entity carries success after a committed delete, even when no
            // allocation note was found to reverse.
            return _entity;
        }
        #endregion
    }
}
