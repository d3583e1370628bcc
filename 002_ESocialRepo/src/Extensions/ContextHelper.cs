/*
 * Extension methods that report whether a context tracks an entity and that stop tracking all
 * entities.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace ESocial.Repo.Extensions
{
    public static class ContextHelper
    {
        public static bool IsAttached<TContext, TEntity>(this TContext context, TEntity entity)
            where TContext : DbContext
            where TEntity : class
        {
            // Any tracked state, even Added or Deleted, counts as attached.
            return context.Entry(entity).State != EntityState.Detached;
        }

        public static void DetachAll(this DbContext self)
        {
            self.ChangeTracker.Clear();
        }
    }
}
