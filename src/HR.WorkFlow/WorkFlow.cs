/*
 * Keeps a list of flow steps for one record type T, each found by its flow code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MibeLix.WorkFlow
{
    public class WorkFlow<T>
    {
        private string _WorkFlowID;
        public string WorkFlowID
        {
            get { return _WorkFlowID; }
            set { _WorkFlowID = value; }
        }

        /// <summary>
        /// AddFlow does not compare codes, so if two entries share a code, GetFlowObj returns the
        /// one added first.
        /// </summary>
        private List<FlowObj<T>> ActiveFlow = new List<FlowObj<T>>();

        /// <summary>
        /// 获取流程对象
        /// </summary>
        /// <param name="FlowCode"></param>
        /// <returns></returns>
        public FlowObj<T> GetFlowObj(string FlowCode)
        {
            var dic = ActiveFlow.Where(o => o.FlowCode == FlowCode).FirstOrDefault();
            if (dic == null)
            {
                // An unknown code throws instead of returning null, so callers need not check the
                // result for null.
                throw new Exception("流程名称不存在！");
            }
            return dic;
        }

        /// <summary>
        /// 添加流程对象
        /// </summary>
        /// <param name="fo"></param>
        public void AddFlow(FlowObj<T> fo)
        {
            ActiveFlow.Add(fo);
        }
    }
}
