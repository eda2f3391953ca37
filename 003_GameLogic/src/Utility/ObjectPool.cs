using System;
using System.Collections.Generic;

namespace GameLogic.Utility
{
	/// <summary>
	/// The only reason for this factory is so that you don't have to type out the type twice.
	/// So instead of:
	///
	/// ObjectPool<List<int>> boltLists = new ObjectPool<List<int>>( () => new List<int>() );
	///
	/// You can type:
	/// 
	/// ObjectPool<List<int>> boltLists = ObjectPoolFactory.Create<List<int>>();
	/// </summary>
	public static class ObjectPoolFactory
	{
		/// <summary>
		/// Builds a pool whose factory just calls the parameterless constructor of T.
		/// </summary>
		public static ObjectPool<T> Create<T>()
			where T : class, new()
		{
			return new ObjectPool<T>( () => new T() );
		}
	}
	
	/// <summary>
	/// Allows you to store objects that get frequently created and garbage collected in a pool to reuse,
	/// preventing further heap allocations and GCs.
	///
	/// Usage:
	///	
	/// .. ObjectPool<List<int>> boltLists = ObjectPool<List<int>>( () => new List<int>() );
	///
	///	.. List<int> listA = boltLists.New();
	///	.. listA.Add( 1 );
	///	
	///	.. List<int> listB = boltLists.New();
	///	.. listB.Add( 2 );
	///	
	///	.. foreach( List<int> list in boltLists.AsList() )
	///	.. {
	///	.. 		doSomethingWithList( list );
	///	.. }
	/// 
	///	.. boltLists.Clear();
	///	.. List<int> listC = boltLists.New();	// listC is listB reused; its contents are not cleared
	///
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class ObjectPool<T>
		where T : class
	{
		/// <summary>
		/// The objects we have given to the user and have not returned yet
		/// </summary>
		private List<T> pool;

		/// <summary>
		/// The objects that have been returned and can be reused
		/// </summary>
		private List<T> free;

		/// <summary>
		/// The delegate you use to produce a new object instance of type T
		/// </summary>
		private Func<T> factory;

		public bool IsPoolEmpty()
		{
			return pool.Count == 0;
		}

		/// <summary>
		/// Creates a new ObjectPool
		/// </summary>
		/// <param name="factory">A factory delegate that can produce an instance of type T each time it is called</param>
		public ObjectPool( Func<T> factory )
		{
			pool = new List<T>();
			free = new List<T>();
			this.factory = factory;
		}

		/// <summary>
		/// Creates a new object instance of type T
		/// </summary>
		public T New()
		{
			T newT;

			if( free.Count > 0 )
			{
				// The most recently freed object is reused first, and its contents are left as
				// they were.
				newT = free[ free.Count - 1 ];
				free.RemoveAt( free.Count - 1 );
				pool.Add( newT );
			}

			else
			{
				newT = factory();
				pool.Add( newT );
			}

			return newT;
		}

		/// <summary>
		/// Retreives an object by index
		/// </summary>
		/// <param name="index"></param>
		public T this[ int index ]
		{
			get { return pool[ index ]; }
		}

		/// <summary>
		/// Returns the pool of objects as a list
		/// </summary>
		public List<T> AsList()
		{
			return pool;
		}

		/// <summary>
		/// Returns the free pool of objects as a list
		/// </summary>
		public List<T> FreeList()
		{
			return free;
		}

		public int Count
		{
			get { return pool.Count; }
		}

		/// <summary>
		/// Free all the objects we have handed out to the user and put them in the free pool
		/// </summary>
		public void Clear()
		{
			// Objects keep their state when freed; callers must reset them after New.
			foreach( T item in pool )
			{
				free.Add( item );
			}

			pool.Clear();
		}
		
		public void Free(T o) {
			// The match is swapped with the last element before removal, which avoids shifting but
			// changes the order of pool. If the object is not in the pool, nothing happens.
			for(int i = pool.Count-1, c=0; c<=i; c++) {
				if(pool[c] == o) {
					if(c != i) pool[c] = pool[i];
					pool.RemoveAt(i);
					free.Add(o);
					return;
				}
			}
		}
		
		public void Sort ()
		{
			// Uses the default comparer, so T must be comparable or this throws.
			this.pool.Sort();
		}
	}
}
