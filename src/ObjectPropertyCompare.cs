using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

namespace DBUpd
{
    /// <summary>
    /// DataGridView的一个数据排序类
    /// </summary>
    class ObjectPropertyCompare<T> : IComparer<T>
    {
        /// <summary>
        /// 构造传过来的属性描述信息。
        /// </summary>
        private System.ComponentModel.PropertyDescriptor property;

        /// <summary>
        /// 构造传过来的排序方向。
        /// </summary>
        private System.ComponentModel.ListSortDirection direction;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="property"></param>
        /// <param name="direction"></param>
        public ObjectPropertyCompare(PropertyDescriptor property, ListSortDirection  direction)
        {
            this.property = property;
            this.direction = direction;
        }

        /// <summary>
        /// 实现IComparer接口的方法，比较两个对象。
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(T x, T y)
        {
            //获取列的属性值。
            object xValue = x.GetType().GetProperty(property.Name).GetValue(x, null);
            // The property is looked up by the column's name on each object's runtime type, so
            // both rows need a public property with that name.
            object yValue = y.GetType().GetProperty(property.Name).GetValue(y, null);
            int result;

            // A null value sorts before any other value, and two nulls are equal.
            if (xValue == null || yValue == null)
                result = xValue == null ? (yValue == null ? 0 : -1) : 1;
            //如果属性值的类型是实现了IComparable接口的。
            else if (xValue is IComparable)
            {
                // IComparable values compare by their own type, so the ints 2 and 10 sort as 2
                // then 10. The string fallback below would put "10" before "2".
                result = ((IComparable)xValue).CompareTo(yValue);
            }
            //如果值是相等的，则返回值为0。
            else if (xValue.Equals(yValue))
            {
                result = 0;
            }
            else
            {
                //如果不相等的处理方法。
                result = xValue.ToString().CompareTo(yValue.ToString());
            }
            // Descending order only negates the result. Equal values still give 0.
            if (direction == ListSortDirection.Ascending)
                return result;
            else
                //如果降序排序，则返回前一个比较比较后取反的值。
                return result * -1;
        }

        public bool Equals(T x, T y)
        {
            //如果x或y对象是相同的，则返回true。
            return x.Equals(y);
        }

        //返回那个HashCodeProvider。
        public int GetHashCode(T obj)
        {
            return obj.GetHashCode();
        }
    }

}
