/*
 * Plain data holders with no logic of their own: each type only stores values through get/set
 * properties, and import_object gathers lists of these and other records into one object. Nothing
 * is validated or converted, so string fields keep whatever text is assigned, and every reference
 * left unset, including each list, stays null until a caller sets it.
 */
using MibeLix.DynamicContent;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using SysMail = System.Net.Mail;
using SysMailMessage = System.Net.Mail.MailMessage;
using SysMailAttch = System.Net.Mail.Attachment;




namespace MibeLix.DynamicContent
{
    /// <summary>
    /// Shares EB_SQL_ID and EB_PARAM_KEY with EB_JSONMODEL_PARAM; those are the only fields the two
    /// types have in common, and neither type requires them to be set.
    /// </summary>
    public class EB_JSONMODEL_EXP
    {
        string _EB_SQL_ID;
        string _EB_EXP_KEY;
        string _EB_EXP_CONTENT;
        string _EB_PARAM_KEY;

        public string EB_SQL_ID
        {
            get { return _EB_SQL_ID; }
            set { _EB_SQL_ID = value; }
        }
        public string EB_EXP_KEY
        {
            get { return _EB_EXP_KEY; }
            set { _EB_EXP_KEY = value; }
        }
        public string EB_EXP_CONTENT
        {
            get { return _EB_EXP_CONTENT; }
            set { _EB_EXP_CONTENT = value; }
        }
        public string EB_PARAM_KEY
        {
            get { return _EB_PARAM_KEY; }
            set { _EB_PARAM_KEY = value; }
        }
    }

    public class EB_JSONMODEL_PARAM
    {
        string _EB_SQL_ID;
        string _EB_PARAM_KEY;
        /// <summary>
        /// EB_LEVEL is a string rather than a number, so an ordinal string comparison of two levels
        /// compares text, where "10" comes before "9".
        /// </summary>
        string _EB_LEVEL;
        string _EB_PROPERTY;

        public string EB_SQL_ID
        {
            get { return _EB_SQL_ID; }
            set { _EB_SQL_ID = value; }
        }
        public string EB_PARAM_KEY
        {
            get { return _EB_PARAM_KEY; }
            set { _EB_PARAM_KEY = value; }
        }
        public string EB_LEVEL
        {
            get { return _EB_LEVEL; }
            set { _EB_LEVEL = value; }
        }
        public string EB_PROPERTY
        {
            get { return _EB_PROPERTY; }
            set { _EB_PROPERTY = value; }
        }
    }

    /// <summary>
    /// 自定义接口头（EB_JSONMODEL_H），IN_/OUT_ 开头的属性为接口文档
    /// </summary>
    public class EB_JSONMODEL_H
    {
        public string EB_ID { get; set; }
        /// <summary>
        /// EB_VERSION is a decimal; EB_ID and EB_VERSION also appear on EB_JSONMODEL_TABLE as the
        /// only fields the two types share.
        /// </summary>
        public decimal EB_VERSION { get; set; }
        /// <summary>
        /// EB_ACTIVE and EB_LOGICDELETE are plain ints with no range check, so the type itself does
        /// not limit them to 0 or 1.
        /// </summary>
        public int EB_ACTIVE { get; set; }
        public int EB_LOGICDELETE { get; set; }
        public string EB_TYPE { get; set; }
        public string EB_DESC { get; set; }
        public string EB_DATA_MODEL { get; set; }
        public string EB_INPUT_TMP { get; set; }
        public string EB_MODEL_INFO { get; set; }
        public string IN_JSON { get; set; }
        public string OUT_JSON { get; set; }
        /// <summary>
        /// IN_DOC and OUT_DOC are not initialized here, so they stay null until assigned, even when
        /// IN_JSON or OUT_JSON already hold text.
        /// </summary>
        public List<DOC_GROUP> IN_DOC { get; set; }
        public List<DOC_GROUP> OUT_DOC { get; set; }
    }

    /// <summary>
    /// 自定义操作接口的操作表（EB_JSONMODEL_TABLE）
    /// </summary>
    public class EB_JSONMODEL_TABLE
    {
        public string EB_ID { get; set; }
        public decimal EB_VERSION { get; set; }
        public string EB_TABLE { get; set; }
        /// <summary>
        /// EB_PKEYS is a single string; this type neither splits it nor checks how many keys it
        /// names.
        /// </summary>
        public string EB_PKEYS { get; set; }
        public string EB_PROPERTY { get; set; }
        public string EB_ACTIONTYPE { get; set; }
    }

    /// <summary>
    /// Aggregates seven lists, one per record type, each behind its own backing field; none is
    /// created in the class, so a new instance has all seven null and readers must check each one
    /// before iterating.
    /// </summary>
    public class import_object
    {
        List<EB_PERMITINFO_DY> _EB_PERMITINFO_DY_LI;
        List<EB_MODULE_DYNAMIC> _EB_MODULE_DYNAMIC_LI;
        List<EB_JSONMODEL_H> _EB_JSONMODEL_H_LI;
        List<EB_JSONMODEL_D> _EB_JSONMODEL_D_LI;
        List<EB_JSONMODEL_TABLE> _EB_JSONMODEL_TABLE_LI;
        List<EB_JSONMODEL_EXP> _EB_JSONMODEL_EXP_LI;
        List<EB_JSONMODEL_PARAM> _EB_JSONMODEL_PARAM_LI;

        public List<EB_PERMITINFO_DY> EB_PERMITINFO_DY_LI
        {
            get { return _EB_PERMITINFO_DY_LI; }
            set { _EB_PERMITINFO_DY_LI = value; }
        }
        public List<EB_MODULE_DYNAMIC> EB_MODULE_DYNAMIC_LI
        {
            get { return _EB_MODULE_DYNAMIC_LI; }
            set { _EB_MODULE_DYNAMIC_LI = value; }
        }
        public List<EB_JSONMODEL_H> EB_JSONMODEL_H_LI
        {
            get { return _EB_JSONMODEL_H_LI; }
            set { _EB_JSONMODEL_H_LI = value; }
        }
        public List<EB_JSONMODEL_D> EB_JSONMODEL_D_LI
        {
            get { return _EB_JSONMODEL_D_LI; }
            set { _EB_JSONMODEL_D_LI = value; }
        }
        public List<EB_JSONMODEL_TABLE> EB_JSONMODEL_TABLE_LI
        {
            get { return _EB_JSONMODEL_TABLE_LI; }
            set { _EB_JSONMODEL_TABLE_LI = value; }
        }
        public List<EB_JSONMODEL_EXP> EB_JSONMODEL_EXP_LI
        {
            get { return _EB_JSONMODEL_EXP_LI; }
            set { _EB_JSONMODEL_EXP_LI = value; }
        }
        public List<EB_JSONMODEL_PARAM> EB_JSONMODEL_PARAM_LI
        {
            get { return _EB_JSONMODEL_PARAM_LI; }
            set { _EB_JSONMODEL_PARAM_LI = value; }
        }
    }
}
