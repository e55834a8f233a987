/*
 * Describes one SELECT query as data for the query builder: a required From item plus columns,
 * joins, filter, grouping, having and ordering, with Distinct and Top settings. Accept hands the
 * node to the visitor's select overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SeltaNo.DbCore.HqlLayer
{
  public sealed class HqlSelect : IHqlItem
  {
    internal HqlSelect(IHqlItem from, IEnumerable<IHqlItem> columns = null, IEnumerable<IHqlJoin> joins = null,
      IHqlItem where = null, IEnumerable<IHqlItem> groupBy = null, IEnumerable<HqlOrderBy> orderBy = null,
      IHqlItem having = null, bool distinct = false)
    {
      if (from is null)
      {
        throw new ArgumentNullException(nameof(from));
      }

      // Each sequence is copied into a new list, and a null one becomes an empty list. The builder
      // can therefore enumerate them without null checks, and later changes to the caller's
      // sequences do not reach this query.
      Columns = columns?.ToList() ?? new List<IHqlItem>();
      Joins = joins?.ToList() ?? new List<IHqlJoin>();
      GroupBy = groupBy?.ToList() ?? new List<IHqlItem>();
      OrderBy = orderBy?.ToList() ?? new List<HqlOrderBy>();

      From = from;
      Where = where;
      Having = having;
      Distinct = distinct;
    }

    /// <summary>
    /// Top is not set by the constructor; the builder writes TOP only for a positive value.
    /// </summary>
    public int? Top { get; set; }
    public bool Distinct { get; set; }
    public IList<IHqlItem> Columns { get; }
    public IHqlItem From { get; }
    public IList<IHqlJoin> Joins { get; }
    public IHqlItem Where { get; set; }
    public IList<IHqlItem> GroupBy { get; }
    public IHqlItem Having { get; set; }
    public IList<HqlOrderBy> OrderBy { get; }

    EHqlNodeType IHqlItem.NodeType => EHqlNodeType.Select;

    void IHqlItem.Accept(IHqlItemVisitor visitor)
    {
      if (visitor == null)
      {
        throw new ArgumentNullException(nameof(visitor));
      }

      visitor.Visit(this);
    }
  }
}
