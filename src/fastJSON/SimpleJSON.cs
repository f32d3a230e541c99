namespace fastJSON
{
    /// <summary>
    /// 串行化委托
    /// </summary>
    public delegate string Serialize(object data);
    /// <summary>
    /// 解析委托
    /// </summary>
    public delegate object Deserialize(string data);
}
