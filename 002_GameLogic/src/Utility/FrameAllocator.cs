/*
 * Hands out reusable objects: New takes the most recently freed object or calls the factory, and
 * the object counts as in use until Clear moves every in-use object back to the free list at once.
 * Objects come back with whatever state they had.
 */
using System;
using System.Collections.Generic;

namespace GameLogic.Utility
{
	public class FrameAllocator<T> where T : class
	{
	    private List<T> pool;
	    private List<T> free;
	    private Func<T> factory;

	    public FrameAllocator(Func<T> factory)
	    {
	        pool = new List<T>();
	        free = new List<T>();
	        this.factory = factory;
	    }

	    public T New()
	    {
	        T newValue;
	        if (free.Count > 0)
	        {
	            var lastIndex = free.Count - 1;
	            newValue = free[lastIndex];
	            free.RemoveAt(lastIndex);
	            pool.Add(newValue);
	        }
	        else
	        {
	            newValue = factory();
	            pool.Add(newValue);
	        }

	        return newValue;
	    }

	    public void Clear()
	    {
	        foreach(var value in pool)
	        {
	            free.Add(value);
	        }
	        
	        pool.Clear();
	    }
	}
}
