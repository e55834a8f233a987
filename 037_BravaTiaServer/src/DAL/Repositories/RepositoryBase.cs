/*
 * Gives entity repositories shared get, count, exists, add, update and delete helpers for one
 * customer database. Each helper checks its input, then hands a delegate to PerformOperation,
 * which runs it through a QueryExecutor, so every call gets its own transaction on either a
 * caller-supplied session or one from SessionProducer.Instance. A key selector and a
 * key-is-specified predicate decide whether an entity or key is usable: lookups, updates and
 * deletes by key reject unset keys with ArgumentException, while adds skip that check. Derived
 * classes can override BeforeAddOrUpdate to adjust entities before they are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using SeltaNo.DbCore.HqlLayer;

namespace BravaTia.Server.DAL.Repositories
{
    public abstract class RepositoryBase<TEntity, TKey> : IRepositoryBase where TEntity : class
    {
        protected RepositoryBase(string customerName, Func<TEntity, TKey> keySelector, ISession session = null,
            Func<TKey, bool> keyIsSpecified = null)
        {
            if (keySelector == null)
            {
                throw new ArgumentNullException(nameof(keySelector));
            }

            CustomerName = customerName;
            KeySelector = keySelector;
            // Without an explicit predicate a default is built from TKey; e.g. int? or string keys
            // count as specified when non-null, while a plain int key makes the constructor throw.
            KeyIsSpecified = keyIsSpecified ?? CreateKeyIsSpecifiedPredicate();
            // A passed session is used as is; otherwise sessions come from the shared producer for
            // CustomerName.
            QueryExecutor = session == null ? QueryExecutor.Create(SessionProducer.Instance, CustomerName) : QueryExecutor.Create(session);
        }

        public string CustomerName { get; }
        private Func<TEntity, TKey> KeySelector { get; }
        private Func<TKey, bool> KeyIsSpecified { get; }
        protected QueryExecutor QueryExecutor { get; }

        protected TEntity GetByIdInternal(TKey key)
        {
            ValidateKey(key);

            return PerformOperation(session => session.Get<TEntity>(key));
        }

        protected TEntity Get(Expression<Func<TEntity, bool>> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException(nameof(predicate));
            }

            // SingleOrDefault returns null when nothing matches and throws when more than one row
            // matches, so the predicate must select a unique row.
            return PerformOperation(session => session.Query<TEntity>().SingleOrDefault(predicate));
        }

        protected IList<TEntity> GetAllInternal(Expression<Func<TEntity, bool>> predicate = null)
        {
            // A null predicate returns every row of the entity.
            return PerformOperation(session => ApplyFilter(session.Query<TEntity>(), predicate).ToList());
        }

        protected TEntity Get(ICriterion criterion)
        {
            if (criterion == null)
            {
                throw new ArgumentNullException(nameof(criterion));
            }

            return PerformOperation(session => session.QueryOver<TEntity>().Where(criterion).SingleOrDefault());
        }

        protected int GetCountInternal(Expression<Func<TEntity, bool>> predicate = null)
        {
            return PerformOperation(session => ApplyFilter(session.QueryOver<TEntity>(), predicate).RowCount());
        }

        protected bool ExistsInternal(Expression<Func<TEntity, bool>> predicate = null)
        {
            TEntity alias = null;

            // Selecting the constant 1 with Take(1) only asks whether a row exists; the detached
            // QueryOver is bound to the active session inside the operation, and when there is no
            // row the result is a null int?, so HasValue is false.
            QueryOver<TEntity> query = (predicate != null ? QueryOver.Of(() => alias).Where(predicate) : QueryOver.Of(() => alias))
                .Select(Projections.Constant(1))
                .Take(1);

            return PerformOperation(activeSession => query.GetExecutableQueryOver(activeSession).SingleOrDefault<int?>()).HasValue;
        }

        protected bool ExistsInternal<TEntityType>(Expression<Func<TEntityType>> alias, ICriterion predicate)
        {
            // Same existence test against any mapped entity type, taking an alias expression and a
            // criterion instead of a lambda filter.
            QueryOver<TEntityType> query = QueryOver.Of(alias)
                .Where(predicate)
                .Select(Projections.Constant(1))
                .Take(1);

            return PerformOperation(activeSession => query.GetExecutableQueryOver(activeSession).SingleOrDefault<int?>()).HasValue;
        }

        protected virtual void AddInternal(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // The hook runs before Save, so changes it makes to the entity are persisted; no key
            // is required here.
            BeforeAddOrUpdate(entity);

            PerformOperation(session => session.Save(entity));
        }

        protected virtual void UpdateInternal(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // Update requires the entity's key to be set, then runs the same hook as AddInternal.
            ValidateKey(entity);
            BeforeAddOrUpdate(entity);

            PerformOperation(session => session.Update(entity));
        }

        protected virtual void BeforeAddOrUpdate(TEntity entity)
        {
        }

        protected bool RemoveInternal(TKey key, Expression<Func<TEntity, TKey>> keyProperty)
        {
            if (keyProperty == null)
            {
                throw new ArgumentNullException(nameof(keyProperty));
            }

            ValidateKey(key);

            HqlTable<TEntity> table = Hql.Table<TEntity>();
            // Builds an HQL bulk delete of the form DELETE FROM TEntity WHERE keyProperty = key,
            // run directly without loading the entity; the result is true when at least one row
            // was deleted.
            HqlDelete<TEntity> delete = Hql.Delete(table, Hql.Equal(table.Column(keyProperty), key));
            
            return PerformOperation(session => session.ExecuteUpdate(delete)) > 0;
        }

        protected virtual void RemoveInternal(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            ValidateKey(entity);

            // Unlike the key-based overload, this deletes through the session's entity handling
            // rather than a bulk HQL statement.
            PerformOperation(session => session.Delete(entity));
        }

        /// <summary>
        /// The two PerformOperation overloads are the route to the database for the helpers here,
        /// so each call gets QueryExecutor's transaction handling.
        /// </summary>
        protected void PerformOperation(Action<ISession> operation)
        {
            QueryExecutor.Execute(operation);
        }

        protected TResult PerformOperation<TResult>(Func<ISession, TResult> operation)
        {
            return QueryExecutor.Execute(operation);
        }

        private IQueryable<TEntity> ApplyFilter(IQueryable<TEntity> query, Expression<Func<TEntity, bool>> predicate = null)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            return predicate != null ? query.Where(predicate) : query;
        }

        private IQueryOver<TEntity, TEntity> ApplyFilter(IQueryOver<TEntity, TEntity> query, Expression<Func<TEntity, bool>> predicate = null)
        {
            if (query == null)
            {
                throw new ArgumentNullException(nameof(query));
            }

            return predicate != null ? query.Where(predicate) : query;
        }

        /// <summary>
        /// Throws ArgumentException when the key predicate rejects the key, e.g. a null int?.
        /// </summary>
        private void ValidateKey(TKey key)
        {
            if (!KeyIsSpecified(key))
            {
                throw new ArgumentException($"key is not specified");
            }
        }

        private void ValidateKey(TEntity entity)
        {
            if (!HasKey(entity))
            {
                throw new ArgumentException($"Can't perform operation, because entity {entity} has not got key");
            }
        }

        protected bool HasKey(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // E.g. for ProjectHeaderRepository the selector returns ID, so an entity whose ID is
            // null has no key.
            TKey key = KeySelector(entity);
            return KeyIsSpecified(key);
        }
        
        /// <summary>
        /// Exposes the executor's session wrapper so derived classes can work outside
        /// PerformOperation.
        /// </summary>
        protected CurrentSession GetCurrentSession()
        {
            return QueryExecutor.GetCurrentSession();
        }

        private static Func<TKey, bool> CreateKeyIsSpecifiedPredicate()
        {
            Type type = typeof(TKey);

            // Reference types and Nullable<T> can be tested against null; any other value type has
            // no unset value that this method can detect.
            if (type.IsClass || Nullable.GetUnderlyingType(type) != null)
            {
                return item => item != null;
            }

            throw new ArgumentException($"KeyIsSpecified for type {type} should be defined explicitly");
        }
    }
}
