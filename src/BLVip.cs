/*
 * Exposes member-record operations as API methods: card type listing, member registration, profile
 * and card-type edits, single and paged lookups, points, spending and recharge history pages,
 * points adjustment and balance recharge. Each method reads its input from self.GetDbObject, opens
 * one DbBase inside a using block, and starts from a failure result that is replaced only once
 * every lookup succeeds. Member, depot, employee and card-type rows are resolved through the
 * data-access classes first, so a missing record returns a message before any write. Writes run
 * between db.BeginTransaction and db.Commit, and bill numbers come from DASystemFormBill.GetID.
 */
using System.Text;
using Cloud.Public;
using Cloud.Public.Entity;
using System.Data;
using Cloud.Public.BusinessLogic.domain;
using Cloud.Public.DataAccess.system;
using Cloud.DataService.BusinessLogic.BaseData;
using Cloud.DataService.BusinessLogic;
using Cloud.Domain.BusinessLogic;
using Cloud.Domain.BusinessLogic.formchksure;
using CALDEREN.TalraRix.DataAccess;


namespace CALDEREN.TalraRix.BusinessLogic
{
    /// <summary>
    /// Each public method below carries its own ApiAttr with a method name string and a label,
    /// takes no parameters, and returns a CloudDataEntity whose Data is a JSON string.
    /// </summary>
    [ApiAttr("V+处理线下会员资料")]
    public class BLVip : BaseBusiness
    {
        /// <summary>
        /// 查询会员卡类型
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vip.item.cardtype", "查询会员卡类型")]
        public CloudDataEntity VipCardType()
        {
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // The DbBase is disposed when the using block ends, which covers both the early
            // returns and normal exit in every method here.
            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();
                // The whole request object is passed through to the type-list query as its second
                // argument.
                DbArray arry = dAVip.GetVipTypeList(db, self.GetDbObject);
                result = new VelretecCloudDataEntity(true, "调用成功!");
                result.Data = JsonHelper.ModelToJson(arry);
                // RecordCount is the element count of the returned array.
                result.RecordCount = arry.Count;
            }

            return result;
        }

        /// <summary>
        /// 添加会员
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vip.add.vipadd", "注册会员")]
        public CloudDataEntity AddVipUser()
        {
            // Every validation failure below returns this same object with only MessageInfo
            // replaced, so callers see success false and count 0.
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);
            // The six keys are checked before the database is opened; optional profile fields such
            // as st_sex and expvip_code are not in this list.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipname", "vipcode", "mobtel", "viptypeid", "depotid", "employeeid" });
            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();
                DADepot dADepot = new DADepot();
                DAEmployee dAEmployee = new DAEmployee();
                // The same filter object goes to both the member check and the card check below;
                // the first failure message refers to the phone number and the second to the card
                // record.
                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("mobtel") };
                // GetVipUser returns a bool, and true stops registration before anything is
                // written.
                if (dAVip.GetVipUser(db, whereSimple))
                {
                    result.MessageInfo = "此会员手机号码已经存在！";
                    return result;
                }

                if (dAVip.GetVipCard(db, whereSimple))
                {
                    result.MessageInfo = "此会员VIP卡档案已经存在！";
                    return result;
                }

                var whereType = new { viptypeid = self.GetDbObject.GetValue("viptypeid") };
                // The type row is kept because its id becomes cardtypeid and its p1001 to p1004
                // values are copied onto the new card.
                DbObject VipTypeInfo = dAVip.GetVipType(db, whereType);
                if (VipTypeInfo == null || VipTypeInfo.Count == 0)
                {
                    result.MessageInfo = "卡类型档案不存在,请核查!";
                    return result;
                }

                // A row can come back non-empty yet without an id; that case gets the same message
                // as a missing row.
                if (string.IsNullOrEmpty(VipTypeInfo.GetString("id")))
                {
                    result.MessageInfo = "卡类型档案不存在,请核查!";
                    return result;
                }

   
                // The depot is resolved from the whole request object, and the id read back from
                // the returned row, not the raw request value, is what the insert uses.
                DbObject depotInfo = dADepot.getDepotInfo(db, self.GetDbObject);
                if (depotInfo == null || depotInfo.Count == 0)
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }

                if (string.IsNullOrEmpty(depotInfo.GetString("id")))
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }





                // The employee follows the same pattern: only the id from the returned row is
                // stored.
                DbObject employee = dAEmployee.EmployeeInfoByOne(db, self.GetDbObject);
                if (employee == null || employee.Count == 0)
                {
                    result.MessageInfo = "导购不存在,请核查!";
                    return result;
                }

                if (string.IsNullOrEmpty(employee.GetString("id")))
                {
                    result.MessageInfo = "导购不存在,请核查!";
                    return result;
                }

                // With no expvip_code the referrer id is written as an empty string; a code that
                // is given but not found fails the whole registration instead of being ignored.
                string expvipid = "";
                if (!string.IsNullOrWhiteSpace(self.GetDbObject.GetString("expvip_code")))
                {
                    // whereSimple is reused with expvip_code in both the card-code and phone
                    // slots; the failure message treats the input as a phone number or a card
                    // number.
                    whereSimple = new { vipcode = self.GetDbObject.GetValue("expvip_code"), mobtel = self.GetDbObject.GetValue("expvip_code") };

                    DbObject expvipInfo = dAVip.GetExpVipUser(db, whereSimple);
                    if (expvipInfo == null || expvipInfo.Count == 0)
                    {
                        result.MessageInfo = "推荐人手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }

                    if (string.IsNullOrEmpty(expvipInfo.GetString("id")))
                    {
                        result.MessageInfo = "推荐人手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }
                    expvipid = expvipInfo.GetString("id");
                    // IsNullOrWhiteSpace also rejects an id made only of spaces, which the
                    // IsNullOrEmpty check above lets through.
                    if (string.IsNullOrWhiteSpace(expvipid))
                    {
                        result.MessageInfo = "推荐人手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }
                }

                DASystemFormBill dASystemFormBill = new DASystemFormBill();

                // Two fresh ids: id keys the card row and cust_vipcardid keys the member row, and
                // each row stores the other's key, linking the pair in both directions.
                string id = self.NewId;
                string cust_vipcardid = self.NewId;

                string depotid = depotInfo.GetString("id");


                string employeeid = employee.GetString("id");

                string viptypeid = VipTypeInfo.GetString("id");


                // The member bill number is requested with the member row id and the current user
                // id, before the transaction opens.
                string tc_cardno = dASystemFormBill.GetID(db, EnumFormType.销售管理_会员管理_会员基础资料新增, self.UserId, cust_vipcardid);

                // Both inserts share this transaction, and Commit is reached only after the member
                // and the card rows are written.
                db.BeginTransaction();

       
                // Balances, consumption and the start and end counters begin at 0; request keys
                // st_idencard, st_birth_year, st_birth_month, st_birth_day and vipbirth land in
                // differently named columns.
                var vipUserEntity = new
                {
                    id = cust_vipcardid,
                    dataFlag = 1,
                    tc_cardno = tc_cardno,
                    cust_code = self.GetDbObject.GetValue("vipcode"),
                    cust_mobtel = self.GetDbObject.GetValue("mobtel"),
                    cust_name = self.GetDbObject.GetValue("vipname"),
                    cust_vipcardid = id,
                    depotid = depotid,
                    employeeid = employeeid,
                    expvipid = expvipid,
                    startNum = 0,
                    endNum = 0,
                    cur_consumecentum = 0,
                    cur_balancecentum = 0,
                    st_sex = self.GetDbObject.GetValue("st_sex"),
                    St_weixin = self.GetDbObject.GetValue("st_weixin"),
                    st_lx_qq = self.GetDbObject.GetValue("st_lx_qq"),
                    st_profession = self.GetDbObject.GetValue("st_profession"),
                    st_lx_email = self.GetDbObject.GetValue("st_lx_email"),
                    st_idcard = self.GetDbObject.GetValue("st_idencard"),
                    st_address = self.GetDbObject.GetValue("st_address"),
                    cust_birth_year = self.GetDbObject.GetValue("st_birth_year"),
                    cust_birth_month = self.GetDbObject.GetValue("st_birth_month"),
                    cust_birth_day = self.GetDbObject.GetValue("st_birth_day"),
                    st_birth = self.GetDbObject.GetValue("vipbirth"),
                    image_url = self.GetDbObject.GetValue("image_url"),
                    comment = self.GetDbObject.GetValue("comment"),
                    addUserName = self.UserName,
                    addDate = self.GetDate,
                    cardtypeid = viptypeid
                };

               // The member row goes in first; its id is the vipid the card row points at.
               dAVip.adduser(db, vipUserEntity);


                // p1010 holds the card code from the request; p1001 and p1002 come from the
                // same-named type fields, while p1005 and p1006 take the type's p1003 and p1004.
                var custvipcardEntity = new
                {
                    id = id,
                    dataFlag = 1,
                    p1010 = self.GetDbObject.GetValue("vipcode"),
                    isvalid = 1,
                    cardtypeid = viptypeid,
                    vipid = cust_vipcardid,
                    p1001 = VipTypeInfo.GetString("p1001"),
                    p1002 = VipTypeInfo.GetString("p1002"),
                    p1005 = VipTypeInfo.GetString("p1003"),
                    p1006 = VipTypeInfo.GetString("p1004"),
                    addDate = self.GetDate,
                    addUserName = self.UserName
                };

                dAVip.addcard(db, custvipcardEntity);
                db.Commit();

                // The read-back runs after Commit and fetches the new member by its row id, which
                // is cust_vipcardid, not id.
                DbObject data = dAVip.GetAddVipUser(db, cust_vipcardid);

                // Success carries count 1 and the member record serialised as JSON.
                result = new VelretecCloudDataEntity(true, "调用成功!", 1);
                result.Data = JsonHelper.ModelToJson(data);


            }

            return result;
        }

        /// <summary>
        /// 会员基础资料修改
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vip.edit.vipedit", "会员基础资料修改")]
        public CloudDataEntity EditVipUser()
        {
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Unlike registration, viptypeid and employeeid are not required; the card type is
            // changed through EditVipCardType instead.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipname", "vipcode", "mobtel", "depotid" });
            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();
                DADepot dADepot = new DADepot();
                DAEmployee dAEmployee = new DAEmployee();


                string vipid = "";

                // The member is located by the card code and phone pair; vipcode and mobtel are
                // not in the update entity, so this method cannot change them.
                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("mobtel") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                vipid = vipinfo.GetString("id");

                if (string.IsNullOrWhiteSpace(vipid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                string depotid = "";

                DbObject depotInfo = dADepot.getDepotInfo(db, self.GetDbObject);
                if (depotInfo == null || depotInfo.Count == 0)
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }

                if (string.IsNullOrEmpty(depotInfo.GetString("id")))
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }

                depotid = depotInfo.GetString("id");

                if (string.IsNullOrWhiteSpace(depotid))
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }


                string employeeid = "";

                // The employee is optional: without an employeeid in the request, employeeid stays
                // an empty string and is still passed in the update entity.
                if (!string.IsNullOrWhiteSpace(self.GetDbObject.GetString("employeeid")))
                {
                    DbObject employee = dAEmployee.EmployeeInfoByOne(db, self.GetDbObject);
                    if (employee == null || employee.Count == 0)
                    {
                        result.MessageInfo = "导购不存在,请核查!";
                        return result;
                    }                    

                    if (string.IsNullOrEmpty(employee.GetString("id")))
                    {
                        result.MessageInfo = "导购不存在,请核查!";
                        return result;
                    }

                    employeeid = employee.GetString("id");

                    if (string.IsNullOrWhiteSpace(employeeid))
                    {
                        result.MessageInfo = "导购不存在,请核查!";
                        return result;
                    }
                }


                string expvipid = "";
                // expvipid likewise goes into the update as an empty string when no expvip_code is
                // sent.
                if (!string.IsNullOrWhiteSpace(self.GetDbObject.GetString("expvip_code")))
                {
                    whereSimple = new { vipcode = self.GetDbObject.GetValue("expvip_code"), mobtel = self.GetDbObject.GetValue("expvip_code") };

                    DbObject expIdobj = dAVip.GetExpVipUser(db, whereSimple);
                    if (expIdobj == null || expIdobj.Count == 0)
                    {
                        result.MessageInfo = "推荐人手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }

                    if (string.IsNullOrEmpty(expIdobj.GetString("id")))
                    {
                        result.MessageInfo = "推荐人手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }
                    expvipid = expIdobj.GetString("id");
                    if (string.IsNullOrWhiteSpace(expvipid))
                    {
                        result.MessageInfo = "推荐人手机号码或VIP卡号不存在,请核查!";
                        return result;
                    }
                }

                // The transaction covers the single update below.
                db.BeginTransaction();
                // id selects the member row; updateUserName and updateDate record the editor in
                // place of the add fields used at registration.
                var vipUserEntity = new
                {
                    id = vipid,
                    cust_name = self.GetDbObject.GetValue("vipname"),
                    depotid = depotid,
                    employeeid = employeeid,
                    expvipid = expvipid,
                    st_sex = self.GetDbObject.GetValue("st_sex"),
                    St_weixin = self.GetDbObject.GetValue("st_weixin"),
                    st_lx_qq = self.GetDbObject.GetValue("st_lx_qq"),
                    st_profession = self.GetDbObject.GetValue("st_profession"),
                    st_lx_email = self.GetDbObject.GetValue("st_lx_email"),
                    st_idcard = self.GetDbObject.GetValue("st_idencard"),
                    st_address = self.GetDbObject.GetValue("st_address"),
                    cust_birth_year = self.GetDbObject.GetValue("st_birth_year"),
                    cust_birth_month = self.GetDbObject.GetValue("st_birth_month"),
                    cust_birth_day = self.GetDbObject.GetValue("st_birth_day"),
                    st_birth = self.GetDbObject.GetValue("vipbirth"),
                    image_url = self.GetDbObject.GetValue("image_url"),
                    comment = self.GetDbObject.GetValue("comment"),
                    updateUserName = self.UserName,
                    updateDate = self.GetDate
                };

                // Commit and the success result happen only when edituser reports more than zero
                // affected rows; on 0 the method returns the failure default without calling
                // Commit.
                if (dAVip.edituser(db, vipUserEntity) > 0)
                {
                    result = new VelretecCloudDataEntity(true, "调用成功!", 1);
                    db.Commit();
                }
            }
            return result;
        }

        /// <summary>
        /// 会员卡类型修改
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vip.edit.vipcardtype", "会员卡类型修改")]
        public CloudDataEntity EditVipCardType()
        {
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Only the member key and the target type id are required.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode", "viptypeid" });
            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();
                DADepot dADepot = new DADepot();
                DAEmployee dAEmployee = new DAEmployee();


                string vipid = "";

                // One input fills both the card-code and phone slots, and the failure message
                // names a phone number or card number, so vipcode carries either value.
                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("vipcode") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                vipid = vipinfo.GetString("id");


                if (string.IsNullOrWhiteSpace(vipid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                string cardtypeid = "";

                var whereType = new { viptypeid = self.GetDbObject.GetValue("viptypeid") };
                // The target type must exist; its id and its p1001 to p1004 values are what the
                // member is moved to.
                DbObject VipTypeInfo = dAVip.GetVipType(db, whereType);
                if (VipTypeInfo == null || VipTypeInfo.Count == 0)
                {
                    result.MessageInfo = "卡类型档案不存在,请核查!";
                    return result;
                }

                if (string.IsNullOrEmpty(VipTypeInfo.GetString("id")))
                {
                    result.MessageInfo = "卡类型档案不存在,请核查!";
                    return result;
                }


                cardtypeid = VipTypeInfo.GetString("id");


                //判断卡类型编码是否存在   把卡类型id改 更新卡类型册

                if (string.IsNullOrWhiteSpace(cardtypeid))
                {
                    result.MessageInfo = "卡类型档案不存在,请核查!";
                    return result;
                }

                db.BeginTransaction();


                // id is the member row found above; the p fields repeat the registration mapping,
                // with p1005 and p1006 taking the type's p1003 and p1004.
                var editCardtypeEntity = new
                {
                    id = vipid,
                    cardtypeid = cardtypeid,
                    p1001 = VipTypeInfo.GetString("p1001"),
                    p1002 = VipTypeInfo.GetString("p1002"),
                    p1005 = VipTypeInfo.GetString("p1003"),
                    p1006 = VipTypeInfo.GetString("p1004"),
                    updateUserName = self.UserName,
                    updateDate = self.GetDate
                };

                // edit_vip_user_typeid must report at least one affected row before Commit and the
                // success result are reached.
                if (dAVip.edit_vip_user_typeid(db, editCardtypeEntity) > 0)
                {
                    result = new VelretecCloudDataEntity(true, "调用成功!", 1);
                    db.Commit();
                }




            }

            return result;
        }

        /// <summary>
        /// 会员单个
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vip.get.vipsingle", "获取单个会员资料")]
        public CloudDataEntity SelVipInfoByOne()
        {

            
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode" });

            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();
                DADepot dADepot = new DADepot();
                DAEmployee dAEmployee = new DAEmployee();


                string vipid = "";

                // vipcode again fills both lookup slots, so a card code or a phone number sent
                // under that key finds the member.
                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("vipcode") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                vipid = vipinfo.GetString("id");


                if (string.IsNullOrWhiteSpace(vipid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                // This is the same read-back used after registration, here keyed by the resolved
                // member id.
                DbObject arry = dAVip.GetAddVipUser(db, vipid);

                result = new VelretecCloudDataEntity(true, "调用成功!");

                result.Data = JsonHelper.ModelToJson(arry);
                // RecordCount is the Count of the single DbObject, which is its number of
                // key/value entries since DbObject is built from pairs elsewhere in this class.
                result.RecordCount = arry.Count;
            }

            return result;
        }

        /// <summary>
        /// 会员分页获取
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vip.page.get", "分页获取会员档案")]
        public CloudDataEntity SelVipInfoByPage()
        {

            // param carries paging into the query; PageSize keeps its constructor value unless the
            // request supplies a positive one.
            DbPageTable param = new DbPageTable();

            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Only PageIndex is required; PageSize and any filter keys are optional.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "PageIndex" });



            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();

                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true);
                param.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                // PageSize is read only when the key holds a non-null, non-empty value; PageSize
                // 20 sets param.PageSize to 20, while a value of 0 or below leaves it unchanged if
                // CheckIntParams returns normally.
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int PageSize = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", PageSize, true);
                    if (PageSize > 0)
                    {
                        param.PageSize = PageSize;
                    }
                }

               // The whole request object is handed to the query as its filter source.
               DbPageTable arry = dAVip.query(db, param,self.GetDbObject);

                result = new VelretecCloudDataEntity(true, "调用成功!");

                result.Data = JsonHelper.ModelToJson(arry.Data);
                // RecordCount is taken from the page table's own RecordCount property, separate
                // from the Data it serialises.
                result.RecordCount = arry.RecordCount;
            }

            return result;
        }

        /// <summary>
        /// 分页获取指定会员积分流水
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vipcentum.page.get", "分页获取指定会员积分流水")]
        public CloudDataEntity SelVipCentumByPageCode()
        {

            DbPageTable param = new DbPageTable();

            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Both the member key and the page index must be present.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode", "PageIndex" });

            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();


                string vipid = "";

                // The member is resolved first so the history query filters by its stored id
                // rather than the raw code.
                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("vipcode") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                vipid = vipinfo.GetString("id");


                if (string.IsNullOrWhiteSpace(vipid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true);
                param.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int PageSize = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", PageSize, true);
                    if (PageSize > 0)
                    {
                        param.PageSize = PageSize ;
                    }
                }

                // The filter carries the resolved member id plus begin_date and end_date as raw
                // request values, passed even when those keys are absent.
                var where = new { vipid = vipid, begin_date = self.GetDbObject.GetValue("begin_date"), end_date = self.GetDbObject.GetValue("end_date") };

                // Paging settings and the member filter go to the points history query together.
                DbPageTable arry = dAVip.SelVipCentumByPageCode(db, param,where);

                result = new VelretecCloudDataEntity(true, "调用成功!");

                result.Data = JsonHelper.ModelToJson(arry.Data);
                result.RecordCount = arry.RecordCount;
            }

            return result;
        }

        /// <summary>
        ///分页获取指定会员消费流水
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vipretail.page.get", "分页获取指定会员消费流水")]
        public CloudDataEntity SelVipRetailByPageCode()
        {


            DbPageTable param = new DbPageTable();

            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Same required keys as the points history method.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode", "PageIndex" });

            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();


                string vipid = "";

                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("vipcode") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                vipid = vipinfo.GetString("id");


                if (string.IsNullOrWhiteSpace(vipid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true);
                param.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int PageSize = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", PageSize, true);
                    if (PageSize > 0)
                    {
                        param.PageSize = PageSize ;
                    }
                }

                // The filter has the same shape as in the points history method; only the query
                // called below differs.
                var where = new { vipid = vipid, begin_date = self.GetDbObject.GetValue("begin_date"), end_date = self.GetDbObject.GetValue("end_date") };

                // The spending history query receives the paging settings and the member filter.
                DbPageTable arry = dAVip.SelVipRetailByPageCode(db, param, where);

                result = new VelretecCloudDataEntity(true, "调用成功!");

                result.Data = JsonHelper.ModelToJson(arry.Data);
                result.RecordCount = arry.RecordCount;
            }

            return result;
        }

        /// <summary>
        ///会员积分调整
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vipcentum.edit.centum", "会员积分调整")]
        public CloudDataEntity SubmitVipChangjf()
        {
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // The centum value goes to the sub row exactly as GetDecimal returns it.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode", "centum" });

            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();
                DADepot dADepot = new DADepot();
                DAEmployee dAEmployee = new DAEmployee();

                string vipid = "";

                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("vipcode") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                vipid = vipinfo.GetString("id");


                if (string.IsNullOrWhiteSpace(vipid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                // The transaction opens before the bill number is drawn, so number allocation,
                // header, sub row and confirmation all share it.
                db.BeginTransaction();


                string formid = self.NewId;

                DASystemFormBill dASystemFormBill = new DASystemFormBill();
                // The adjustment bill number is requested with the new form id and the current
                // user id.
                string code = dASystemFormBill.GetID(db, EnumFormType.销售管理_积分及会员账户_会员积分调整, self.UserId, formid);

                // The header is written already checked and closed, with checker and closer set to
                // the current user and a fixed modifyreason; formtype is fixed at 2.
                var jfchangeEarry = new
                {
                    id = formid,
                    formtype = 2,
                    code = code,
                    date = self.GetDate,
                    orderid = self.GetDbObject.GetValue("orderid"),
                    billdate = self.GetDate,
                    submitusername = self.UserName,
                    ischecked = 1,
                    checkeddate = self.GetDate,
                    checkeduserid = self.UserId,
                    checkedusername = self.UserName,
                    isclosed = 1,
                    closeddate = self.GetDate,
                    closeduserid = self.UserId,
                    closedusername = self.UserName,
                    adddate = self.GetDate,
                    addusername = self.UserName,
                    modifyreason = "接口调整",
                    comment = self.GetDbObject.GetValue("comment")
                };

                dAVip.addJfChange(db, jfchangeEarry);

                // One sub row per call links the header through jfchangeid to the member account
                // through vipaccountid, which is the resolved member id.
                var jfchangesubEarry = new
                {
                    id = self.NewId,
                    jfchangeid = formid,
                    vipaccountid = vipid,
                    centum = self.GetDbObject.GetDecimal("centum"),
                    adddate = self.GetDate,
                    addusername = self.UserName
                };

                dAVip.addJfChangeSub(db, jfchangesubEarry);

                // JFChangeSure is called with formid on the same db, so it runs inside the open
                // transaction before Commit.
                BLVipAccountDomain bl = new BLVipAccountDomain(self.Params);
                bl.JFChangeSure(db, formid);


                db.Commit();

                result = new VelretecCloudDataEntity(true, "调用成功!", 1);

                // Data is a hand-built JSON string carrying the bill code, not formid; for code
                // X001 it is {"jfid":"X001"}.
                result.Data = "{\"jfid\":\"" + code + "\"}";
            }

            return result;
        }

        /// <summary>
        ///分页获取指定会员充值流水
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vipbalance.page.get", "分页获取指定会员充值流水")]
        public CloudDataEntity SelVipBalanceByPage()
        {


            DbPageTable param = new DbPageTable();

            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // Both the member key and the page index must be present.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode", "PageIndex" });

            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();


                string vipid = "";

                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("vipcode") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                vipid = vipinfo.GetString("id");


                if (string.IsNullOrWhiteSpace(vipid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                self.CheckIntParams("页码", self.GetDbObject.GetInt32("PageIndex"), true);
                param.PageIndex = self.GetDbObject.GetInt32("PageIndex");
                if (self.GetDbObject.GetValue("PageSize") != null && !string.IsNullOrEmpty(self.GetDbObject.GetValue("PageSize").ToString()))
                {
                    int PageSize = self.GetDbObject.GetInt32("PageSize");
                    self.CheckIntParams("每页条数", PageSize, true);
                    if (PageSize > 0)
                    {
                        param.PageSize = PageSize;
                    }
                }

                // The filter has the same shape as the other history methods: member id plus the
                // optional date bounds.
                var where = new { vipid = vipid, begin_date = self.GetDbObject.GetValue("begin_date"), end_date = self.GetDbObject.GetValue("end_date") };

                // The recharge history query receives the paging settings and the member filter.
                DbPageTable arry = dAVip.SelVipBalanceByPage(db, param, where);

                result = new VelretecCloudDataEntity(true, "调用成功!");

                result.Data = JsonHelper.ModelToJson(arry.Data);
                result.RecordCount = arry.RecordCount;
            }

            return result;
        }

        /// <summary>
        ///会员充值
        /// </summary>
        /// <returns></returns>
        [ApiAttr("velretec.vipbalance.add.balance", "会员充值")]
        public CloudDataEntity VipBalanceAdd()
        {
            CloudDataEntity result = new VelretecCloudDataEntity(false, "调用失败!", 0);

            // balance and waysums are read as decimals for the sub row, and orderid is stored on
            // the header and used again for the read-back.
            DAHelp.CheckDbObjectContainsKey(self.GetDbObject, new string[] { "vipcode", "depotid", "balance", "waysums", "orderid" });
            using (DbBase db = self.GetDbBase())
            {
                DAVip dAVip = new DAVip();
                DADepot dADepot = new DADepot();
                DAEmployee dAEmployee = new DAEmployee();
                DASystemFormBill dASystemFormBill = new DASystemFormBill();

                // id is the recharge form id shared by the header, sub row, summary refresh,
                // confirmation steps and final query.
                string id = self.NewId;

                string custid = "";

                var whereSimple = new { vipcode = self.GetDbObject.GetValue("vipcode"), mobtel = self.GetDbObject.GetValue("vipcode") };

                DbObject vipinfo = dAVip.GetExpVipUser(db, whereSimple);
                if (vipinfo == null || vipinfo.Count == 0)
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                if (string.IsNullOrEmpty(vipinfo.GetString("id")))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }

                custid = vipinfo.GetString("id");


                if (string.IsNullOrWhiteSpace(custid))
                {
                    result.MessageInfo = "会员手机号码或VIP卡号不存在,请核查!";
                    return result;
                }


                string depotid = "";

                // The depot is resolved from the whole request object, and only the id from the
                // returned row is written on the header.
                DbObject depotInfo = dADepot.getDepotInfo(db, self.GetDbObject);
                if (depotInfo == null || depotInfo.Count == 0)
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }

                if (string.IsNullOrEmpty(depotInfo.GetString("id")))
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }

                depotid = depotInfo.GetString("id");

                if (string.IsNullOrWhiteSpace(depotid))
                {
                    result.MessageInfo = "店铺档案不存在,请核查!";
                    return result;
                }

                // Built before the transaction so the read-back after Commit can find the record
                // by form id and order id.
                var vipBalanceQueryEntity = new
                {
                    formid = id,
                    orderid = self.GetDbObject.GetValue("orderid")
                };

                db.BeginTransaction();

                // code is drawn from GetID inside the transaction while the object is built;
                // isstate, modified and beenreversed start at 0 and origin is a fixed
                // online-recharge label.
                var entity = new
                {
                    id = id,
                    formtype = 0,
                    depotid = depotid,
                    code = dASystemFormBill.GetID(db, EnumFormType.销售管理_积分及会员账户_会员充值, self.UserId, id),
                    isstate = 0,
                    orderid = self.GetDbObject.GetValue("orderid"),
                    date = self.GetDate,
                    origin = "线上充值",
                    comment = self.GetDbObject.GetValue("comment"),
                    adddate = self.GetDate,
                    addusername = self.UserName,
                    modified = 0,
                    beenreversed = 0
                };

                // The single sub row ties the form id to the member account and holds both decimal
                // amounts from the request.
                var subentity = new
                {
                    id = self.NewId,
                    formid = id,
                    vipaccountid = custid,
                    balance = self.GetDbObject.GetDecimal("balance"),
                    waysums = self.GetDbObject.GetDecimal("waysums"),
                    adddate = self.GetDate,
                    addusername = self.UserName
                };

                // The form id is checked through CheckStringParams after both entities exist and
                // before any insert.
                self.CheckStringParams("单据编号", id);


                //add balance record
                dAVip.VipBalanceAdd(db, entity);

                //add balance recordwayrecord
                dAVip.VipBalanceAddSub(db, subentity);


                // The summary refresh for the new record runs after both inserts and ahead of the
                // confirmation steps.
                new BLRefreshSummary().RefreshVipBalanceRecord(db, id);

                // The confirmation step sees a minimal record: the form id, current date and a
                // fixed online-recharge comment, not the request's comment.
                DbObject data = new DbObject { { "id", id }, { "date", self.GetDate }, { "comment", "线上充值" } };
                var formChksureEntity = new FormChksureEntity(data) { userid = self.UserId, username = self.UserName };
                var formchksure = new BLFormChksureVipBalanceRecord(formChksureEntity);
                // Chksure then Sure run in that order on the same db, followed by
                // VipBalanceRecordSure, all before the single Commit.
                formchksure.Chksure(db);
                formchksure.Sure(db);

                BLVipAccountDomain bl = new BLVipAccountDomain(self.Params);
                bl.VipBalanceRecordSure(db, id);





                db.Commit();

                // The record is read back after Commit using the form id and orderid captured
                // before the transaction.
                DbObject vipbalanceObj = dAVip.GetVipBalance(db, vipBalanceQueryEntity);
                result = new VelretecCloudDataEntity(true, "调用成功!", 1);
                result.Data = JsonHelper.ModelToJson(vipbalanceObj);


            }

            return result;
        }

    }
}
