/*
 * Registers the category database as a singleton under both ICategoryDatabase and
 * IDocumentDatabase, and registers DefaultCategoriesSaver as a singleton.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.Categories
{
    public class CategoriesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<CategoryDatabase>().As<ICategoryDatabase>().As<IDocumentDatabase>().SingleInstance();
            builder.RegisterType<DefaultCategoriesSaver>().SingleInstance();
        }
    }
}
