/*
 * Plain data holders for a feature-based sample classifier. They cover features with their values
 * and conditions, samples split by feature value, target-value counts, out-of-bag importance per
 * feature, training versus extracted out-of-bag data, value probabilities, scored cut points, and
 * source samples grouped under a primary key. The types carry no behaviour; whatever fills them
 * decides their contents.
 */
using System.Collections.Generic;
using EB_CORE;

namespace MibeLix.BigData
{
    /// <summary>
    /// 特征：FeatureType 0为文字（按值分组），1为数值（按切割点分段）
    /// </summary>
    public class Feature
    {
        public string FeatureName { get; set; }
        public MType F_MType { get; set; }
        public int FeatureType { get; set; }
        public List<FeatureValue> FeatureValues { get; set; }
        public double FeatureMin { get; set; }
        public double FeatureMax { get; set; }
    }

    /// <summary>
    /// 特征的一个取值（或区段）及其条件
    /// </summary>
    public class FeatureValue
    {
        public string ValueDesci { get; set; }
        public List<MemoryCondition> md_li { get; set; }
    }

    /// <summary>
    /// 特征取值划分出的样本
    /// </summary>
    public class FeatureSet
    {
        public string FeatureValue { get; set; }
        public List<Dictionary<string, object>> SampleList { get; set; }
    }

    /// <summary>
    /// 目标值计数
    /// </summary>
    public class DivisionSet
    {
        public string FeatureValue { get; set; }
        public int ValueCount { get; set; }
    }

    /// <summary>
    /// 特征的袋外误差（重要性）
    /// </summary>
    public class OOBValue
    {
        public string FeatureName { get; set; }
        public double Value { get; set; }
        public double Ratio { get; set; }
    }

    /// <summary>
    /// 抽样结果：训练集与抽出的袋外数据
    /// </summary>
    public class SplitData
    {
        public List<Dictionary<string, object>> RemainingData { get; set; }
        public List<Dictionary<string, object>> ExtractedData { get; set; }
    }

    public class ProbabilityResult
    {
        public string Value { get; set; }
        public double Probability { get; set; }
    }

    /// <summary>
    /// 切割点及其评分
    /// </summary>
    public class DiscretizationObj
    {
        public double Value { get; set; }
        public double CutPoint { get; set; }
    }

    /// <summary>
    /// 一个主键的源数据（各样本组）
    /// </summary>
    public class SampleView
    {
        public string PK { get; set; }
        /// <summary>
        /// This list starts empty, so samples can be added at once. Every other list property in
        /// these types stays null until assigned.
        /// </summary>
        public List<SampleSet> Sample_Li { get; set; } = new List<SampleSet>();
    }

    /// <summary>
    /// 样本组
    /// </summary>
    public class SampleSet
    {
        public string SampleGroup_id { get; set; }
        public string SampleGroup_desc { get; set; }
        public List<Dictionary<string, object>> SampleList { get; set; }
    }
}
