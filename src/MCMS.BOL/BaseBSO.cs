using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;

namespace MCMS.BOL
{
    // The members every BSO offers on its own entity; each BSO owns one context.
    public abstract class BaseBSO<TEntity> : IDisposable where TEntity : class
    {
        protected BaseBSO()
        {
            Context = new MCMSContext();
        }

        protected MCMSContext Context { get; private set; }

        protected DbSet<TEntity> Set
        {
            get { return Context.Set<TEntity>(); }
        }

        public TEntity Find(Expression<Func<TEntity, bool>> predicate)
        {
            return Set.FirstOrDefault(predicate);
        }

        public T Find<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            return Context.Set<T>().FirstOrDefault(predicate);
        }

        public IQueryable<TEntity> GetAll()
        {
            return Set;
        }

        public IQueryable<TEntity> GetAll(Expression<Func<TEntity, bool>> predicate)
        {
            return Set.Where(predicate);
        }

        public List<TEntity> GetList(Expression<Func<TEntity, bool>> predicate)
        {
            return Set.Where(predicate).ToList();
        }

        public List<TEntity> GetList<TKey>(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, TKey>> orderBy)
        {
            return Set.Where(predicate).OrderBy(orderBy).ToList();
        }

        // Returns the number of rows saved; a Guid key left empty is generated here and can be read back.
        public int Insert(TEntity entity)
        {
            var key = typeof(TEntity).GetProperty("Id");
            if (key != null && key.PropertyType == typeof(Guid) && (Guid)key.GetValue(entity) == Guid.Empty)
            {
                key.SetValue(entity, Guid.NewGuid());
            }
            Set.Add(entity);
            return Context.SaveChanges();
        }

        // Overwrites every column of the row with the entity's values.
        public int Update(TEntity entity)
        {
            Context.Entry(entity).State = EntityState.Modified;
            return Context.SaveChanges();
        }

        public bool Delete(TEntity entity)
        {
            Context.Entry(entity).State = EntityState.Deleted;
            return Context.SaveChanges() > 0;
        }

        // True also when nothing matched; a failure throws.
        public bool Delete(Expression<Func<TEntity, bool>> predicate)
        {
            Set.RemoveRange(Set.Where(predicate).ToList());
            Context.SaveChanges();
            return true;
        }

        public int CountOfRecord(Expression<Func<TEntity, bool>> predicate)
        {
            return Set.Count(predicate);
        }

        // Runs the work in one transaction: the caller's ambient one if there is one, else a local transaction.
        protected void InTransaction(Action work)
        {
            if (Transaction.Current != null)
            {
                work();
                return;
            }
            using (var transaction = Context.Database.BeginTransaction())
            {
                work();
                transaction.Commit();
            }
        }

        public void Dispose()
        {
            Context.Dispose();
        }
    }
}
