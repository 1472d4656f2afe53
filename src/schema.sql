-- The back office's database (SQLite). Master data: depot, employee, style, color, size,
-- clothing, stock, viptype, vip_ticktype, skfs, sys_param.
create table sys_param (code text primary key, value text);
create table sys_formbill (formtype integer primary key, num integer not null);
create table sys_log (user_name text, menu_id text, log_type integer, form_id text, form_code text, log_date text, content text, remark text);

-- is_store 1: a shop; 0: a warehouse.
create table depot (id text primary key, code text unique, name text, merchant_id text, is_store integer default 1);
-- freeze 0: working; any other value: left.
create table employee (id text primary key, code text unique, name text, depot_id text, freeze integer default 0);
create table style (id text primary key, code text, name text);
create table color (id text primary key, code text, name text);
create table size (id text primary key, code text, name text);
-- A SKU: its code is the sku key.
create table clothing (id text primary key, code text unique, style_id text, color_id text, size_id text);
-- lock_nums: reserved, not allocatable.
create table stock (depot_id text, clothing_id text, nums numeric default 0, lock_nums numeric default 0, primary key (depot_id, clothing_id));
-- Payment methods, named in sales.
create table skfs (id text primary key, name text unique);

create table viptype (id text primary key, code text, name text, p1001 text, p1002 text, p1003 text, p1004 text);
create table vipuser (id text primary key, dataFlag integer, tc_cardno text, cust_code text, cust_mobtel text, cust_name text, cust_vipcardid text,
    depotid text, employeeid text, expvipid text, startNum numeric, endNum numeric, cur_consumecentum numeric default 0, cur_balancecentum numeric default 0,
    st_sex text, St_weixin text, st_lx_qq text, st_profession text, st_lx_email text, st_idcard text, st_address text,
    cust_birth_year text, cust_birth_month text, cust_birth_day text, st_birth text, image_url text, comment text,
    addUserName text, addDate text, updateUserName text, updateDate text, cardtypeid text, balance numeric default 0, waysums numeric default 0);
create table vipcard (id text primary key, dataFlag integer, p1010 text, isvalid integer, cardtypeid text, vipid text,
    p1001 text, p1002 text, p1005 text, p1006 text, addDate text, addUserName text);
create table jfchange (id text primary key, formtype integer, code text, date text, orderid text, billdate text, submitusername text,
    ischecked integer, checkeddate text, checkeduserid text, checkedusername text, isclosed integer, closeddate text, closeduserid text,
    closedusername text, adddate text, addusername text, modifyreason text, comment text);
create table jfchangesub (id text primary key, jfchangeid text, vipaccountid text, centum numeric, adddate text, addusername text);
create table vipbalancerecord (id text primary key, formtype integer, depotid text, code text, isstate integer, orderid text, date text,
    origin text, comment text, adddate text, addusername text, modified integer, beenreversed integer, balance numeric, waysums numeric);
create table vipbalancerecordsub (id text primary key, formid text, vipaccountid text, balance numeric, waysums numeric, adddate text, addusername text);

-- Voucher type (master data), the master voucher bill of a type, and the vouchers.
create table vip_ticktype (id text primary key, name text, tick_shut text);
create table vip_ticket (id text primary key, bill_state integer, bill_code text, bill_name text, c2 integer, ticket_type text, store_control integer,
    decrease_rate numeric, non_regular_price integer, center_issue integer, flop integer, begdate text, enddate text, remark text, crdate text, cruser text);
create table vip_ticket_sub (id text primary key, state integer, ticket_id text, ticket_value text, ticket_code text unique, ticket_type text,
    is_exchange integer, valuepar numeric, gettime text, destime text, parent_id text, vip_id text, crdate text, cruser text,
    use_num integer, use_depotid text, use_date text, moddate text, moduser text);

-- Orders of the sale (code), purchase order (bill) and delivery note (cz_code) jobs.
create table u_order (id text primary key, states integer, boxid text, code text, bill text, cz_code text, selltype text, salestype text,
    type integer, d_type integer, order_type integer, depot_id text, setdepot_id text, vipuser_id text, set_date text, date text, send_date text,
    system_date text, comment text, print_num integer, upload_statu integer, chksure integer, chk_sure integer, sure integer, send_flag integer,
    sure_date text, sure_id text, sure_name text, lock_state integer, lock_date text, lock_emp text, lock_name text,
    sums numeric, zt_sums numeric, znums numeric, spsums numeric, xpsums numeric, jcsums numeric, jpsums numeric, fcalcsums numeric,
    create_date text, create_name text, create_id text, create_user text, create_userid text, cr_date text, cr_name text, cr_id text);
create table u_ordersub (id text primary key, states integer, order_id text, boxid text, clothing_id text, nums numeric, j_cost numeric,
    j_price numeric, x_price numeric, discount numeric, s_price numeric, fcalcprice numeric, fssums numeric, price numeric, amount numeric,
    emp_id text, isct integer, d_comment text, comment text, cr_name text, cr_date text, create_user text, create_date text);
create table u_orderemp (id text primary key, order_id text, emp_id text, sums numeric, comment text, cr_name text, cr_date text);
create table u_orderskfs (id text primary key, order_id text, skfs_id text, sums numeric, comment text, cr_name text, cr_date text);

create table u_retail (id text primary key, states integer, order_id text, code text, bill text, sell_type text, use_type integer, depot_id text,
    vipuser_id text, viptype_id text, set_date text, znums numeric, spsums numeric, xpsums numeric, jcsums numeric, jpsums numeric, ssums numeric,
    cxsums numeric, xjprice numeric, zlsums numeric, xssums numeric, zt_sums numeric, fcalcsums numeric, yhsums numeric, vip_balance numeric,
    vip_waysums numeric, system_date text, retail_class text, retail_weather text, retail_temperature text, retail_receipt text, retail_card text,
    comment text, print_num integer, upload_statu integer, create_date text, create_name text, create_id text, use_balance numeric,
    use_waysums numeric, use_centum numeric, lock_state integer, sure integer, sure_id text, sure_name text, sure_date text, post_statu integer,
    post_user text, post_name text, post_date text, post_date_act text, close_man text);
create table u_retailsub (id text primary key, sale_id text, retail_id text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, fcalcprice numeric, fssums numeric, fcalcsums numeric, back text, vipcentum numeric,
    vips_price numeric, cr_date text, cr_name text, comment text, emp_id text, t_dis numeric, t_price numeric, t_sums numeric);
create table u_retailstyle (id text primary key, states integer, stylecode text, styleid text, sale_id text, nums numeric, j_cost numeric,
    j_price numeric, x_price numeric, s_price numeric, discount numeric, comment text);
create table u_retailskfs (id text primary key, sale_id text, skfs_id text, sums numeric, bycard text, card_sums numeric, comment text,
    cr_name text, cr_date text, byfcalc text);
create table u_retailemp (id text primary key, sale_id text, emp_id text, sums numeric, comment text, cr_name text, cr_date text);

-- Transfers (u_move), transfer notices (u_moveplan), cross-merchant transfers (u_msell).
create table u_move (id text primary key, states integer, order_id text, code text, remark text, bill text, selltype text, salestype text,
    movetype text, type integer, source_cid text, setdepot_id text, depot_id text, target_cid text, date_biz text, run_date text,
    znums numeric, spsums numeric, xpsums numeric, jcsums numeric, jpsums numeric, system_date text, comment text, print_num integer,
    upload_statu integer, rsend_statu integer, rrecv_statu integer, source_statu integer, create_date text, create_id text, create_name text,
    chk_sure integer default 0, sure integer default 0, get_sure integer default 0);
create table u_movesub (id text primary key, move_id text, style_id text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);
create table u_movestyle (id text primary key, move_id text, stylecode text, styleid text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);
create table u_moveplan (id text primary key, states integer, order_id text, code text, bill text, selltype text, salestype text, movetype text,
    type integer, source_cid text, setdepot_id text, depot_id text, target_cid text, date_biz text, run_date text, znums numeric, spsums numeric,
    xpsums numeric, jcsums numeric, jpsums numeric, system_date text, comment text, print_num integer, upload_statu integer, close_date text,
    close_id text, close_man text, chk_sure integer default 0, sure integer default 0);
create table u_moveplansub (id text primary key, moveplan_id text, style_id text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric);
create table u_moveplanstyle (id text primary key, moveplan_id text, stylecode text, styleid text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);
create table u_msell (id text primary key, states integer, order_id text, code text, remark text, bill text, selltype text, salestype text,
    movetype text, type integer, source_cid text, setdepot_id text, depot_id text, target_cid text, date_biz text, run_date text,
    znums numeric, spsums numeric, xpsums numeric, jcsums numeric, jpsums numeric, system_date text, comment text, print_num integer,
    upload_statu integer, rsend_statu integer, rrecv_statu integer, source_statu integer, create_date text, create_id text, create_name text,
    chk_sure integer default 0, sure integer default 0, get_sure integer default 0);
create table u_msellsub (id text primary key, msell_id text, style_id text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);
create table u_msellstyle (id text primary key, msell_id text, stylecode text, styleid text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);

-- Purchase orders.
create table u_indent (id text primary key, states integer, order_id text, code text, bill text, selltype text, d_type integer,
    setmerchant_id text, setdepot_id text, depot_id text, merchant_id text, set_date text, send_date text, znums numeric, spsums numeric,
    xpsums numeric, jcsums numeric, jpsums numeric, indent_date text, comment text, ctype integer, end_date text, chksure integer, sure integer,
    cr_date text, cr_name text, cr_id text);
create table u_indentsub (id text primary key, code text, style_code text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);
create table u_indentstyle (id text primary key, indent_id text, code text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, s_price numeric, discount numeric, comment text);

-- Allocation notes (u_quota), delivery notes (u_sell; send_flag 1: shipped), pick rows (states 0: waiting), relations.
create table u_quota (id text primary key, states integer, code text, bill text, rel_id text, rel_code text, cz_type text, cz_pattern text,
    order_type integer, setmerchant_id text, setdepot_id text, depot_id text, merchant_id text, set_date text, get_date text, comment text,
    chk_sure integer, sure integer default 0, send_flag integer, down_flag integer, is_confim integer, create_date text, create_userid text,
    create_user text, znums numeric, spsums numeric, xpsums numeric, jcsums numeric, jpsums numeric);
create table u_quotastyle (id text primary key, main_id text, number text, style_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric);
create table u_quotasub (id text primary key, main_id text, styleorsku_id text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);
create table u_sell (id text primary key, states integer, code text, bill text, rel_id text, rel_code text, cz_type text, cz_pattern text,
    order_type integer, setmerchant_id text, setdepot_id text, merchant_id text, depot_id text, set_date text, get_date text, send_date text,
    comment text, comment1 text, selltype text, salestype text, chk_sure integer, down_flag integer, create_date text, create_userid text,
    create_user text, is_sure integer, is_confim integer, start_payment numeric, reality_payment numeric, backrate numeric, backdate numeric,
    djkj_rate numeric, bypick integer default 0, send_flag integer default 0, znums numeric, spsums numeric, xpsums numeric, jcsums numeric, jpsums numeric);
create table u_sellstyle (id text primary key, main_id text, number text, style_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric);
create table u_sellsub (id text primary key, main_id text, styleorsku_id text, clothing_id text, nums numeric, j_cost numeric, j_price numeric,
    x_price numeric, discount numeric, s_price numeric, comment text);
create table u_sellpick (sellpickid text primary key, states integer, print_states integer, print_times integer, create_user text, create_date text);
create table formref (id text primary key, deleted integer, formid text, formid_type integer, bossid integer, boss_match integer);

-- The procedure behind "exec proc_ovsure_quota @id;": the allocation note back to unreviewed.
create view proc_ovsure_quota as select null as id;
create trigger proc_ovsure_quota_exec instead of insert on proc_ovsure_quota
begin
    update u_quota set chk_sure = 0, sure = 0 where id = new.id;
end;
