namespace MibeLix.BigData
{
    using EB_CORE;
    using System.Collections.Generic;

    public class tree
    {
        /// <summary>
        /// 樹編號
        /// </summary>
        public string treeid { get; set; }

        /// <summary>
        /// 孩門節點
        /// </summary>
        public List<treenode> nodes { get; set; }

        /// <summary>
        /// 準確率
        /// </summary>
        public double accuracy { get; set; }
        /// <summary>
        /// 預測結果
        /// </summary>
        /// <param name="obj">候選子集</param>
        /// <returns></returns>
        public object Forecast(Dictionary<string, object> obj)
        {
            //取得結果
            var resultnode = GetResult(obj, nodes);
            //如果結果為 null 則表示無法成功被決策  有可能 nodes 並未進行初始化
            if (resultnode == null)
            {
                // Returned when nodes is null or no top-level node matches.
                return null;
            }
            else
            {
                //若該節點被決策, 則回傳該節點的預測數值.
                return resultnode.ForecastValue;
            }
        }

        /// <summary>
        /// Nodes are tried in list order and the first match wins. Later siblings are never
        /// evaluated.
        /// </summary>
        public treenode GetResult(Dictionary<string, object> obj, List<treenode> li)
        {
            //儲存被決策的節點.
            treenode result = null;
            //節點未初始化時無法決策
            if (li == null)
            {
                return null;
            }
            foreach (var node in li)
            {
                //若該節點符合決策條件
                if (ORMCommon.DynamicExp(node.Condition).Compile().Invoke(obj))
                {
                    //該節點若為 結果
                    if (node.IsLeaf)
                    {
                        result = node;

                    }
                    else//該節點若為分支
                    {
                        //重新進行決策
                        var result_node = GetResult(obj, node.ChildrenNodes);
                        //如果決策結果為空
                        if (result_node == null)
                        {
                            // When no child matches, the branch itself is the result. Forecast
                            // then returns the branch's ForecastValue.
                            result = node;
                        }
                        else
                        {
                            result = result_node;
                        }

                    }
                    //成功找到決策節點後, 停止迴圈
                    break;
                }
            }

            return result;
        }
    }

    public class treenode
    {
        /// <summary>
        /// 選擇分枝的 特徵名稱
        /// </summary>
        public string FeatureName { get; set; }
        /// <summary>
        /// 是否為樹枝結果, 結束
        /// </summary>
        public bool IsLeaf { get; set; }
        /// <summary>
        /// 若為結果, 預測結果
        /// </summary>
        public object ForecastValue { get; set; }
        /// <summary>
        /// 子決策條件
        /// </summary>
        public List<MemoryCondition> Condition { get; set; }
        /// <summary>
        /// 子節點
        /// </summary>
        public List<treenode> ChildrenNodes { get; set; }

    }
}
