/*
 * Keeps a list of items in a JSON file through Storage and adds, finds and removes them by
 * orderId.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Resto.Front.Api.TormeTix
{
    public class ListStorage<T> where T : IStorageItem 
    {
        private Storage<List<T>> storage;

        public ListStorage(string filename)
        {
            this.storage = new Storage<List<T>>(filename);
        }


        /// <summary>
        /// With sync false the item stays only in memory until a later Save. With sync true the
        /// whole list is written at once.
        /// </summary>
        public void AddData(T item, bool sync = true)
        {
            storage.GetData().Add(item);
            if (sync)
            {
                Save(item.orderId);
            }
        }
        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        internal T GetData(Guid OrderId)
        {
            // Several entries may share an order id. The last one added wins, and default is
            // returned when there is none.
            return storage.GetData().Where(a => a.orderId == OrderId).LastOrDefault();
        }
        /// <summary>
        /// Returns the live list, so changes made to it are written only on the next Save.
        /// </summary>
        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        public void Sync(Guid orderId)
        {
        }
        public void Save(Guid? orderId = null)
        {
            storage.Save();

            if (orderId != null)
            {
                Sync(orderId.Value);

            }

        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
