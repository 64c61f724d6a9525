namespace Commons.DAL
{
    /// <summary>
    /// One condition on a domain property, such as StationNo = "3"; conditions in a list are
    /// joined by AND.
    /// </summary>
    public class Expr
    {
        public string DomainName { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }

        public Expr(string domainName, string op, object value)
        {
            DomainName = domainName;
            Operator = op;
            Value = value;
        }
    }

    public class SortingOptions
    {
        public string DomainName { get; set; }
        public bool Descending { get; set; }
    }

    /// <summary>
    /// Page index from 0 and the number of rows on a page.
    /// </summary>
    public class PagingOptions
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
}
