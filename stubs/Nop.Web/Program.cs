// Stand-in for the nopCommerce host program: serves the shop on http://127.0.0.1:5080 (admin under /Admin).
await Nop.Web.NopHost.Build(args).RunAsync();
