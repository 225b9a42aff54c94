using Microsoft.Data.Sqlite;
using VelteLio.Domain;

namespace VelteLio.Infrastructure.Repositories;
