/*
 * A command-line example that saves one Book proxy with Id 1 under the first title. For each
 * further argument it sets the title, prints the properties its state keeper reports as dirty, and
 * saves the book again in a new intercepted session. With no arguments it prints usage and returns
 * 1.
 */
using System;
using System.Linq;
using NHibernate;
using NHibernate.Cfg;
using StatefullEntityProxies;

namespace Example
{
    public class Book
    {
        public virtual int Id { get; set; }

        public virtual string Title { get; set; }

        public override bool Equals(object obj)
        {
            // Equality and hash depend only on Id, so two books with the same Id count as equal
            // whatever their titles.
            return obj is Book && this.Id == ((Book)obj).Id;
        }

        public override int GetHashCode()
        {
            return Id;
        }
    }

    /// <summary>
    /// Saves one book, then each further title on the detached book in a new session:
    /// NHibernate's SQL shows an UPDATE only where the title really changed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- TITLE [TITLE...]");
                return 1;
            }
            var factory = new Configuration().Configure().BuildSessionFactory();

            var book = new StatefullEntityProxyFactory().InstantiateEntityProxy<Book>();
            book.Id = 1;
            book.Title = args[0];
            Save(factory, book);

            // Skip(1) leaves out the first title, which the initial save already stored.
            foreach (var title in args.Skip(1))
            {
                book.Title = title;
                // The cast works because the book came from the proxy factory, not from new
                // Book().
                var dirty = ((IStatefullProxy)book).StateKeeper.FindDirty();
                Console.WriteLine("dirty: " + string.Join(", ", dirty));
                Save(factory, book);
            }
            return 0;
        }

        private static void Save(ISessionFactory factory, Book book)
        {
            using (var session = factory.OpenSession(new NHibernateInterceptor(factory)))
            using (var tr = session.BeginTransaction())
            {
                session.SaveOrUpdate(book);
                tr.Commit();
            }
        }
    }
}
