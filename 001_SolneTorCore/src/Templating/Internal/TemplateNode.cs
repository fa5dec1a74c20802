namespace SolneTor.Core.Templating.Internal;

//
// Summary:
//     Representa uma variavel/placeholder simples do template, como {campo}.
//
// Parameters:
//   Token:
//     Token original mantido para preservar o texto bruto do template.
internal sealed record FieldLeafNode(TemplateToken Token) : TemplateNode;

//
// Summary:
//     Agrupa blocos condicionais ou iterativos, como SE/PARA_CADA.
//
// Parameters:
//   OpenKind:
//     Tipo do bloco de abertura, usado por exemplo para diferenciar SE, SENAO e PARA_CADA.
//
//   OpenToken:
//     Token de abertura correspondente ao bloco.
//
//   CloseToken:
//     Token de fechamento correspondente ao bloco.
internal sealed record BlockNode(TemplateTokenKind OpenKind, TemplateToken OpenToken, TemplateToken CloseToken) : TemplateNode;

//
// Summary:
//     Representa um placeholder de imagem no template, como {@LogoCliente}.
//
// Parameters:
//   Token:
//     Token original mantido para preservar o texto bruto do template.
internal sealed record ImageLeafNode(TemplateToken Token) : TemplateNode;

//
// Summary:
//     Classe base para elementos da AST do template do SolneTor.
internal abstract record TemplateNode;
