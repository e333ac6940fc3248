[
  {
    "Ordem": 1,
    "QuantidadeEnvio": 0,
    "UltimoEnvio": "",
    "ServidorSMTP": "127.0.0.1",
    "EmailRemetente": "noreply@mailer.example",
    "Usuario": "noreply@mailer.example",
    "Senha": "local",
    "Porta": 8025,
    "SSL": false
  }
]
