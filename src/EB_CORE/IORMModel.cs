/*
 * Contract for persistable entities to report their primary-key properties and the properties an
 * update may change.
 */
using System;
using System.Collections.Generic;

namespace EB_CORE.ORM
{
    /// <summary>
    /// 可持久化的实体：主键与可更新的属性
    /// </summary>
    public interface IORMModel
    {
        List<string> GetPKProperties();
        List<string> GetUpdateProperties();
        Enum GetUpdatePropertiesEnum();
    }
}
