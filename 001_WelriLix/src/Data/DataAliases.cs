// The data API names the event-database context and its factory by their other name.
global using PelritraDbContext = WelriLix.Data.RacdDbContext;
global using PelritraDbContextFactory = WelriLix.Data.RacdDbContextFactory;
