/*
 * Declares an app-info record made only of string properties, plus three attributes that hold
 * metadata. One attribute marks a property as nullable or not. One records the author, date,
 * description and notes for a method. One describes a single method parameter by name. Each
 * attribute just stores its constructor arguments and exposes them through properties.
 */
using System;


namespace MibeLix
{
   public class EB_APP_INFO
    {
        public string EB_USER_ID { get; set; }

        ///菜单注入的AppID
        public string EB_TT_APPID { get; set; }

   
        /// <summary>
        /// 是否分配给租户
        /// </summary>
        public string EB_ISUNDERTT { get; set; }
  
        public string EB_TYPE_ID { get; set; }
    }

    #region Attribute 基本属性标签类
    /// <summary>
    /// AllowMultiple lets one property carry several instances; the constructor replaces the true
    /// default, so NullAble always reflects the argument passed.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class PropertyConfig : Attribute
    {

        private bool nullable = true;

        public PropertyConfig(bool nullable)
        {
            this.nullable = nullable;
        }

        /// <summary>
        /// 是否允许为空
        /// </summary>
        public bool NullAble
        {
            get { return nullable; }
        }
    }
    #endregion

    #region Attribute 方法属性标签类
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MethodAttribute : Attribute
    {
        private string createBy = "";
        private string createDate;
        private string desci = "";
        private string comment = "";
        private string paramComment = "";

        /// <summary>
        /// Every argument is required except paramComment, which falls back to an empty string;
        /// createDate is a plain string, so its format is not checked.
        /// </summary>
        public MethodAttribute(string createBy ,
           string createDate , string desci , string comment , string paramComment="")
        {
            this.createBy = createBy;
            this.createDate = createDate;
            this.desci = desci;
            this.comment = comment;
            this.paramComment = paramComment;
        }

        /// <summary>
        /// 方法建立者
        /// </summary>
        public string CreateBy
        {
            get { return createBy; }
        }

        /// <summary>
        /// 方法建立时间
        /// </summary>
        public string CreateDate
        {
            get { return createDate; }
           
        }

        /// <summary>
        /// 方法描述
        /// </summary>
        public string Desci
        {
            get { return desci; }

        }

        /// <summary>
        /// 方法注释
        /// </summary>
        public string Comment
        {
            get { return comment; }

        }

        /// <summary>
        /// 方法参数注释
        /// </summary>
        public string ParamComment
        {
            get { return paramComment; }

        }

      
    }
    #endregion

     #region Attribute 方法参数属性标签类

    /// <summary>
    /// Targets methods rather than parameters, and AllowMultiple lets a method carry one instance
    /// per parameter, told apart by ParamName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class MethodParamAttribute : EB_CORE.ColumnAttribute
    {
        public string ParamName { get; set; }
        /// <summary>
        /// Comment, Length and NullAble come from the base column attribute; Length is 0 when no
        /// length is given.
        /// </summary>
        public MethodParamAttribute(string paramName , string comments ,bool nullable , int length = 0)
        {
            this.ParamName = paramName;
            this.Comment = comments;
            this.Length = length;
            this.NullAble = nullable; ;
        }
    }
    #endregion

    public class AttributHelper
    {
    }
}
