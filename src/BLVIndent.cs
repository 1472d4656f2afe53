/*
 * Turns an online retail order, identified by its retail bill number, into a stored order and then
 * into an offline indent (订货单) with style rows and detail rows. AddIndent validates the request
 * and its item list. It then writes the order header and order lines, refreshes the order totals
 * and passes the order id to OrderToIndent. OrderToIndent copies that order into u_indent, builds
 * one style row and one detail row per order line, recomputes totals and prices, and runs the
 * audit step before the posting step. Writes share one transaction on the same db. That
 * transaction is committed only after OrderToIndent reports success, and the caller receives the
 * generated indent code as JSON.
 */
using System;
using System.Linq;
using System.Text;
using CALDEREN.TalraRix.DataAccess;
using Cloud.Public;
using Cloud.Public.Entity;
using Cloud.DataService.BusinessLogic.interfaces;
using Cloud.Public.DataAccess.system;
using Cloud.Domain.BusinessLogic.formchksure;
using Cloud.Public.Entity.system;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.BusinessLogic.system;

namespace CALDEREN.TalraRix.BusinessLogic
{
    /// <summary>
    /// The class keeps no fields, so each call builds its own data-access helpers and result
    /// objects.
    /// </summary>
    [ApiAttr("V+生成线下订货单")]
    public class BLVIndent : BaseBusiness
    {

        /// <summary>
        /// 订货单生成
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.retail.add.indent", "订货单生成")]
        public CloudDataEntity AddIndent()
        {
            // Failure result returned by every validation exit below with only its message
            // replaced, so callers see Success false and the specific reason.
            var _result = new VelretecCloudDataEntity(false, "调用失败!", 0);
            // Rejects the request up front when any of these keys is missing; selltype, salestype
            // and comment are read later without this check.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new[] { "retail", "dtype", "setdepotid", "depotid", "setdate", "retailSubModel" });
            using (var db = self.GetDbBase())
            {
                var daIndent = new DAIndent();
                var daDepot = new DADepot();
                var daVip = new DAVip();
                var blrefresh = new BLRefreshSummary();
                #region 检查

                // The retail bill number is the duplicate key: a repeated call stops at the order
                // check, or at the indent check if only an indent exists, so no second order is
                // written.
                var retail = self.GetDbObject.GetString("retail");
                //检查是否已经生成订单
                if (daIndent.ExistsOrder(db, new { retail }))
                {
                    _result.MessageInfo = retail + "此单已生成订单!";
                    return _result;
                }

                if (daIndent.ExistsIndent(db, new { retail }))
                {
                    _result.MessageInfo = retail + "此单已生成订货单!";
                    return _result;
                }

                // The ordering store is looked up from the whole request object, while the
                // shipping warehouse below is looked up from a fresh object whose depotid holds
                // the request's setdepotid.
                var objSetDepot = daDepot.getDepotInfo(db, self.GetDbObject);
                if (objSetDepot == null || objSetDepot.Count == 0)
                {
                    _result.MessageInfo = "订单订货店铺不存在,请核查!";
                    return _result;
                }

                // A found row with an empty id is treated the same as no row.
                if (string.IsNullOrEmpty(objSetDepot.GetString("id")))
                {
                    _result.MessageInfo = "订单订货店铺不存在,请核查!";
                    return _result;
                }

                var setDepotid = objSetDepot.GetString("id");
                var merchantIdSetDepot = objSetDepot.GetString("merchant_id");

                var objNewDepot = new DbObject();
                objNewDepot.Add("depotid", self.GetDbObject.GetString("setdepotid"));
                var objDepot = daDepot.getDepotInfo(db, objNewDepot);
                if (objDepot == null || objDepot.Count == 0)
                {
                    _result.MessageInfo = "订单发货仓库不存在,请核查!";
                    return _result;
                }

                if (string.IsNullOrEmpty(objDepot.GetString("id")))
                {
                    _result.MessageInfo = "订单发货仓库不存在,请核查!";
                    return _result;
                }

                // The resolved warehouse id becomes depot_id of the order, and the store id above
                // becomes setdepot_id.
                var depotid = objDepot.GetString("id");
                var merchantId = objDepot.GetString("merchant_id");

                // retailSubModel arrives as JSON text and is parsed into rows; each row must carry
                // the six pricing keys, while comment is read later but not required here.
                var retailSubModel = JsonHelper.JsonToDbArray(self.GetDbObject.GetValue("retailSubModel").ToString());
                DAHelp.CheckContainsPram(retailSubModel, new[] { "clothingid", "nums", "xprice", "sprice", "jprice", "discount" });

                //检查款式列表
                foreach (var retailModel in retailSubModel)
                {
                    // Every line's clothingid must exist as a SKU before anything is written; the
                    // first unknown one ends the call and is named in the message.
                    if (!daIndent.ExistsSku(db, new { clothingid = retailModel.GetValue("clothingid") }))
                    {
                        _result.MessageInfo = retailModel.GetValue("clothingid") + ":此商品不存在!";
                        return _result;
                    }
                }

                var setDate = self.GetDbObject.GetDateTime("setdate");

                // A set date later than the current time is rejected; an equal time passes because
                // Compare returns 0.
                if (DateTime.Compare(setDate, self.GetDate) > 0)
                {
                    _result.MessageInfo = "setdate单据日期不能大于当前时间!";
                    return _result;
                }

                var daSysFormBill = new DASystemFormBill();

                var dtype = self.GetDbObject.GetInt32("dtype");
                // dtype must be 0 to 4 because OrderToIndent maps exactly these five values to a
                // form type and an amount kind, e.g. 2 selects the adjustment-order form and
                // 1020103.
                if (dtype < 0 || dtype > 4)
                {
                    _result.MessageInfo = "dtype订单类型无效,请在0-4之间!";
                    return _result;
                }

                #endregion

                #region 开始生成订单


                // All inserts from here on share this transaction; it is committed only on the
                // success branch at the end.
                db.BeginTransaction();

                var id = self.NewId;
                var code = self.NewId;
                // The order id and its code are both fresh ids and d_type is fixed to vIndent; the
                // request's dtype is not stored on the order but passed on to the indent.
                var localData = new { id, states = 0, code, bill = retail, selltype = self.GetDbObject.GetString("selltype"),
                    salestype = self.GetDbObject.GetString("salestype"), d_type = enum_u_retail_d_type.vIndent, setdepot_id = setDepotid, depot_id = depotid, set_date = setDate, date = self.GetDate, comment = self.GetDbObject.GetString("comment"), chksure = 0, sure = 0, cr_date = self.GetDate, cr_name = self.UserName, cr_id = self.UserId };

                daIndent.addOrder(db, localData);
                // Clears detail rows under the new order id so the lines inserted below are the
                // only ones the footer refresh totals.
                daIndent.delOrderSub(db, id);

                //生成订单明细
                foreach (var retailModel in retailSubModel)
                {
                    var formOrderSub =
                        new { id = self.NewId, states = 0, boxid = id,
                              clothing_id = retailModel.GetValue("clothingid"), nums = retailModel.GetValue("nums"), j_price = retailModel.GetValue("jprice"), x_price = retailModel.GetValue("xprice"),
                              discount = retailModel.GetValue("discount"), s_price = retailModel.GetValue("sprice"), isct = 0, comment = retailModel.GetValue("comment"), cr_name = self.UserName, cr_date = self.GetDate };
                    // An insert count of zero or less rolls back the header and any earlier lines,
                    // and the message names the failing clothingid.
                    if (daIndent.insertOrderSub(db, formOrderSub) <= 0)
                    {
                        db.Rollback();
                        _result.MessageInfo = "订单明细SKU：" + retailModel.GetValue("clothingid") + "记录失败!";
                        return _result;
                    }
                }

                //更新汇总
                blrefresh.RefreshOrderFooter(db, id);

                // The ordering store's merchant is passed as setmerchant_id and the shipping
                // warehouse's merchant as merchant_id, matching setdepot_id and depot_id of the
                // order, so each merchant lands beside its depot in u_indent.
                var _result_indent = OrderToIndent(db, id, dtype, merchantIdSetDepot, merchantId);
                // OrderToIndent copies znums and the price sums from the order header, so the
                // footer refresh above must run before it.
                if (_result_indent.Success)
                {
                    _result = new VelretecCloudDataEntity(true, "订货单生成成功!", 1);
                    // The returned message is the indent code from the form-bill generator,
                    // serialized to JSON as the response data; the indent id itself is not
                    // returned here.
                    _result.Data = JsonHelper.ModelToJson(_result_indent.MessageInfo);
                    // Commit happens only here, after the indent, its rows, the price refresh and
                    // both audit steps have run on the same connection.
                    db.Commit();
                }
                else
                    _result = new VelretecCloudDataEntity(false, "订货单生成失败!");
                #endregion
            }

            return _result;

        }


        /// <summary>
        /// Builds the offline indent for order id: a new id, boxid, keys the header, the style rows
        /// and the detail rows, and the result carries boxid in Data and the generated form code in
        /// MessageInfo.
        /// </summary>
        private CloudDataEntity OrderToIndent(DbBase db, string id, int d_type, string setmerchant_id, string merchant_id)
        {
            var _result = new CloudDataEntity();
            DAIndent daIndent = new DAIndent();
            DASystemFormBill daSysFormBill = new DASystemFormBill();
            string boxid = self.NewId;
            int amountKind = 0;
            DbObject objOrder = daIndent.GetOrder(db, id);
            string code = "";
            // Each d_type picks a form type for the numbered code and an amount kind for the price
            // refresh; any other value leaves code empty and amountKind 0, which the range check
            // in AddIndent prevents.
            switch (d_type)
            {
                case 0:
                    code = daSysFormBill.GetID(db, EnumFormType.IndentCheck, self.UserId, boxid);
                    amountKind = 1020101;
                    break;
                case 1:
                    code = daSysFormBill.GetID(db, EnumFormType.IndentTrain, self.UserId, boxid);
                    amountKind = 1020102;
                    break;
                case 2:
                    code = daSysFormBill.GetID(db, EnumFormType.IndentAdjustmentOrder, self.UserId, boxid);
                    amountKind = 1020103;
                    break;
                case 3:
                    code = daSysFormBill.GetID(db, EnumFormType.IndentJieDiao, self.UserId, boxid);
                    amountKind = 1020104;
                    break;
                case 4:
                    code = daSysFormBill.GetID(db, EnumFormType.IndentCZYDDH, self.UserId, boxid);
                    amountKind = 1020105;
                    break;
            }

            // Header totals are copied from the refreshed order and later overwritten by the
            // indent's own summary; send_date repeats set_date and end_date is 30 days after the
            // current time.
            var data = new { id = boxid, states = 0, order_id = id, code,
                             bill = objOrder.GetValue("bill"), selltype = objOrder.GetValue("selltype"), d_type, setmerchant_id, setdepot_id = objOrder.GetString("setdepot_id"), depot_id = objOrder.GetString("depot_id"), merchant_id, set_date = objOrder.GetDateTime("set_date"), send_date = objOrder.GetDateTime("set_date"),
                             znums = objOrder.GetValue("znums"), spsums = objOrder.GetValue("spsums"), xpsums = objOrder.GetValue("xpsums"),
                             jcsums = objOrder.GetValue("jcsums"), jpsums = objOrder.GetValue("jpsums"), indent_date = self.GetDate, comment = objOrder.GetValue("comment"), ctype = 0, end_date = self.GetDate.AddDays(30), chksure = 0, sure = 0, cr_date = self.GetDate, cr_name = self.UserName, cr_id = self.UserId };
            self.TableInsert(db, "u_indent", data);
            var objorderSub = daIndent.GetOrderSub(db, id);
            // One style entry per order line, sorted by style_id, so lines sharing a style still
            // get separate style rows; this sort order fixes the L-codes assigned below.
            var listStyleModel = (from t1 in objorderSub.OrderBy(t1 => t1.GetString("style_id"))
                                  select new
                                  {
                                      // This new id is the style row's id and becomes style_code
                                      // of the matching detail row.
                                      id = self.NewId,
                                      states = t1.GetInt32("states"),
                                      boxid = t1.GetValue("boxid"),
                                      sub_id = t1.GetValue("id"),
                                      style_id = t1.GetString("style_id"),
                                      code = data.id,
                                      nums = t1.GetInt32("nums"),
                                      j_cost = t1.GetValue("j_cost"),
                                      j_price = t1.GetValue("j_price"),
                                      x_price = t1.GetValue("x_price"),
                                      s_price = t1.GetValue("s_price"),
                                      discount = t1.GetValue("discount"),
                                      comment = t1.GetValue("comment")
                                  }).ToList();

            //生成订货单明细
            foreach (var r in from t1 in listStyleModel
                              join t2 in objorderSub on new { sub_id = t1.sub_id } equals new { sub_id = t2.GetValue("id") }
                              select new
                              {
                                  // The join on the order line id pairs each style entry with the
                                  // line it came from, giving one detail row per order line linked
                                  // to its style row, with prices read as decimals.
                                  id = self.NewId,
                                  states = t1.states,
                                  indent_styleid = t1.style_id,
                                  code = data.id,
                                  style_code = t1.id,
                                  clothing_id = t2.GetValue("clothing_id"),
                                  nums = t2.GetInt32("nums"),
                                  j_cost = t2.GetDecimal("j_cost"),
                                  j_price = t2.GetDecimal("j_price"),
                                  x_price = t2.GetDecimal("x_price"),
                                  discount = t2.GetDecimal("discount"),
                                  s_price = t2.GetDecimal("s_price"),
                                  cr_name = t2.GetValue("cr_name"),
                                  cr_date = t2.GetValue("cr_date"),
                                  comment = t2.GetValue("comment")
                              })
            {
                // Each detail row points at the indent through code and at its style row through
                // style_code.
                daIndent.AddIndentSub(db, new { r.id, r.code, r.style_code, r.clothing_id, r.nums, r.j_cost, r.j_price, r.x_price, r.discount, r.s_price, r.comment });
            }

            // Style codes count from 1 in style_id order, padded to five digits: the 1st row gets
            // L00001, the 12th L00012; PadLeft does not truncate, so row 100000 gets six digits.
            var code_1 = 1;
            foreach (var r in listStyleModel)
            {
                daIndent.AddIndentStyle(db, new { r.id, indent_id = r.code, code = "L" + code_1.ToString().PadLeft(5, '0'), clothing_id = r.style_id, r.nums, r.j_cost, r.j_price, r.x_price, r.s_price, r.discount, r.comment });
                code_1 += 1;
            }

            // Totals are recomputed from the rows just written under boxid and written back over
            // the values copied from the order.
            var summany = daIndent.GetIndentSummany(db, boxid);
            var sumation = new { znums = summany.GetValue("znums"), spsums = summany.GetValue("spsums"), jcsums = summany.GetValue("jcsums"), xpsums = summany.GetValue("xpsums"), jpsums = summany.GetValue("jpsums") };
            daIndent.UpdateIndentSummany(db, sumation, boxid);

            // Prices are refreshed after the rows exist, using the amount kind chosen from d_type.
            var blpriceRefresh = new BLStylePriceRefreshPublic(self.Params);
            blpriceRefresh.RefreshPricePublic(db, boxid, amountKind);

            //调用线上审核
            var checkData = new FormChksureEntity(self.GetDbObject)
            {
                userid = self.UserId,
                username = self.UserName,
                states = EnumFormSureType.Auditing,
                id = boxid,
                comment = "线上订单生成线下自动审核",
                date = self.GetDate
            };
            // Audit runs before posting: the same entity is then reused with its state switched to
            // Reviewed and a new comment for the Sure step.
            new BLFormChksureIndent(checkData).Chksure(db);
            checkData.states = EnumFormSureType.Reviewed;
            checkData.comment = "线上订单生成线下自动登帐";
            new BLFormChksureIndent(checkData).Sure(db);

            // Reached only when no earlier step threw; AddIndent returns MessageInfo, the form
            // code, to its caller.
            _result.Success = true;
            _result.Data = boxid;
            _result.MessageInfo = code;
            return _result;
        }
    }
}
