using Telvovio.Support.EvaluationEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvovio.Support.AdtScriptEngine
{
    ///pro pripad, ze selze prvni prikaz v tele while. Pak se musi ten stack (kde je ulozena informace o podminkovem bloku) zahodit a
    ///nacist jzny
    public class GWhilePoint
    {
        public GAdtCommand _adtCommand;
        public Stack<GAdtCommand> _if_stack;
        public Stack<GTryCatchPoint> _try_stack;

        public GWhilePoint(GAdtCommand a_adtCommand, Stack<GAdtCommand> a_if_stack, Stack<GTryCatchPoint> a_try_stack)
        {
            _adtCommand = a_adtCommand;
            // Copies are taken, so later pushes and pops on the live stacks do not change this
            // saved point.
            _if_stack = a_if_stack.Clone();
            _try_stack = a_try_stack.Clone();
        }
    }

    public static class StackExtensions
    {
        /// <summary>
        /// Copy of the stack with the same top element. CopyTo writes top-first, and the Stack
        /// constructor pushes in array order, so the array is reversed first. Example: a stack with
        /// top C over B over A copies as [C,B,A], is reversed to [A,B,C], and is rebuilt with C on
        /// top again. The items themselves are shared, not cloned.
        /// </summary>
        public static Stack<T> Clone<T>(this Stack<T> original)
        {
            T[] arr = new T[original.Count];
            original.CopyTo(arr, 0);
            Array.Reverse(arr);

            return new Stack<T>(arr);
        }
    }

    //pro pripad, ze selze prvni prikaz v bloku try. Pak se musi ten stack zahodit a nacist jzny, ve kterem uz nahodou neni if
    //if by mel bejt ovsem uplne v bloku try. Tohle je furt vyjimka..
    public class GTryCatchPoint
    {
        public GAdtCommand _adtCommand;// nemusi byt nebezpecne, kdyz tam nestavim..
        public Stack<GWhilePoint> _while_stack;
        public Stack<GAdtCommand> _if_stack;

        public GTryCatchPoint(GAdtCommand a_adtCommand, Stack<GWhilePoint> a_while_stack, Stack<GAdtCommand> a_if_stack)
        {
            _adtCommand = a_adtCommand;
            _while_stack = a_while_stack.Clone();
            _if_stack = a_if_stack.Clone();
        }
    }
}
