namespace VelteLio.Application.Services.Assistant;
